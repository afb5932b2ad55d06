/*
 * Converts between structs and raw bytes through the interop marshaller, and reads or writes those
 * bytes on streams and binary readers and writers. ToStruct and ToBytes are the core pair: both
 * pass the struct type, buffer, endianness and start offset to Endian.Swap to adjust byte order.
 * The Read and Write methods size their buffers with Marshal.SizeOf of the struct type and then
 * call that pair. Hash feeds up to count bytes from a stream into an incremental hash.
 */
namespace Solid.Common.Extensions {
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Runtime.InteropServices;

    // https://docs.microsoft.com/en-us/dotnet/framework/interop/marshaling-data-with-platform-invoke

    public static class MarshalExtensions {

        /// <summary>
        /// Returns the number of bytes actually read, which can be less than count near the end of
        /// the stream; only those bytes are hashed, and TransformFinalBlock is still needed to
        /// finish the hash.
        /// </summary>
        public static int Hash(this Stream stream, int count, HashAlgorithm hash) {
            var array = new byte[count];
            var length = stream.Read(array, 0, array.Length);
            hash.TransformBlock(array, 0, length, array, 0);
            return length;
        }
        /// <summary>
        /// A short read at the end of the data is tolerated here, unlike the Stream overload.
        /// </summary>
        public static T ReadStruct<T>(this BinaryReader reader, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            var data = reader.ReadBytes(Marshal.SizeOf(typeof(T)));
            Array.Resize(ref data, Marshal.SizeOf(typeof(T))); // past the end of the data the struct reads zeros
            return ToStruct<T>(data, endianness, startOffset);
        }

        public static T ReadStruct<T>(this Stream stream, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            var data = new byte[Marshal.SizeOf(typeof(T))];
            // Throws EndOfStreamException if the stream ends before the struct's full size is
            // read.
            stream.ReadExactly(data);
            return ToStruct<T>(data, endianness, startOffset);
        }

         public static T ToStruct<T>(this byte[] bytes, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            T obj = default;

            // Pinning keeps the array at a fixed address while PtrToStructure copies from it; the
            // finally block frees the handle even when marshalling throws.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Endian.Swap(typeof(T), bytes, endianness, startOffset);
            try {
                obj = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            } finally {
                handle.Free();
            }

            return obj;
        }

        public static void WriteStruct<T>(this BinaryWriter writer, T data, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            writer.Write(data.ToBytes(endianness, startOffset));
        }

        public static void WriteStruct<T>(this Stream stream, T data, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            var buffer = data.ToBytes(endianness, startOffset);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static byte[] ToBytes<T>(this T data, Endianness endianness = Endianness.LittleEndian, int startOffset = 0) where T : struct {
            // Marshal.SizeOf gives the unmanaged size, which includes layout padding and can
            // differ from the managed size.
            var bytes = new byte[Marshal.SizeOf(data)];

            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                IntPtr pointer = handle.AddrOfPinnedObject();
                // The buffer is freshly allocated and zeroed, so there is no earlier unmanaged
                // content to release, hence false.
                Marshal.StructureToPtr(data, pointer, false);
            } finally {
                handle.Free();
            }

            // Byte order is adjusted on the finished buffer after marshalling, the reverse of
            // ToStruct, which adjusts before.
            Endian.Swap(typeof(T), bytes, endianness, startOffset);
            return bytes;
        }

        /// <summary>
        /// Ignores the value and measures only its type.
        /// </summary>
        public static int SizeOf<T>(this T data) where T : struct {
            return Marshal.SizeOf(typeof(T));
        }
    }
}
