/*
 * Builds and parses a versioned binary blob padded to a requested size. For V2 and V3 it holds a
 * magic header, a version byte, a page count, length fields, a CRC checksum and the payload; V1 is
 * just a longer magic header followed by raw data. GetBytes writes the layout, and
 * FindHeaderOffset locates a header inside a larger stream. ReadHeader reads the header's version
 * and page count, and ReadPayload verifies the checksum and returns the payload, unzipping it for
 * V3.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.Common
{
    public static class DataStore
    {
        public static readonly byte[] SharedHeader = Encoding.UTF8.GetBytes("SSND");
        public static readonly byte[] V1Header = Encoding.UTF8.GetBytes("SSNDATASTORE");
        public static readonly byte[] VXHeader = Encoding.UTF8.GetBytes("SSNDS");

        /// <summary>
        /// Default padded size in bytes; a new Header turns it into a count of 1024-byte pages.
        /// </summary>
        public static int DefaultSize { get; set; } = 4096;

        /// <summary>
        /// The V1 magic is the longer of the two full headers.
        /// </summary>
        public static readonly int MaxHeaderSize = V1Header.Length;

        public static byte[] GetBytes(Header hdr, byte[] data = null)
        {
            // PaddedLength counts 1024-byte pages, so 4 pages gives 4096 bytes of space after the
            // header fields.
            return GetBytes(hdr.PaddedLength * 1024, data, hdr.Version);
        }

        public static byte[] GetBytes(int size, byte[] data = null, Version version = Version.V3)
        {
            byte[] result = null;

            if (version == Version.V1)
            {
                // V1 has no length or checksum fields; the data must fit in size bytes or
                // BlockCopy throws.
                result = new byte[V1Header.Length + size];
                Buffer.BlockCopy(V1Header, 0, result, 0, V1Header.Length);

                if (data != null && data.Length != 0)
                {
                    Buffer.BlockCopy(data, 0, result, V1Header.Length, data.Length);
                }

                return result;
            }

            // Rounds up to whole 1024-byte pages: 4096 gives 4, and 4100 gives 5.
            ushort pages = (ushort)(size / 1024);

            if (size % 1024 > 0)
            {
                pages++;
            }

            byte[] pageBytes = pages.ToBE();
            // The fixed fields are the version byte, page count, payload length and checksum, plus
            // the original length for V3. With a two-byte page count, a V3 store of size 4096 is 5
            // + 1 + 2 + 4 + 4 + 4 + 4096 = 4116 bytes.
            int length = VXHeader.Length + 1 + pageBytes.Length + 4 + 4;

            if (version == Version.V3)
            {
                length += 4;
            }

            length += size;
            result = new byte[length];

            Buffer.BlockCopy(VXHeader, 0, result, 0, VXHeader.Length);
            int offset = VXHeader.Length;
            result[offset] = (byte)version;
            offset++;
            Buffer.BlockCopy(pageBytes, 0, result, offset, pageBytes.Length);
            offset += pageBytes.Length;

            // Without data, the length and checksum fields stay zero.
            if (data == null || data.Length == 0)
            {
                return result;
            }

            byte[] payload = data;

            // V3 stores gzip-compressed data. The gzip stream is disposed before ToArray so its
            // final block is written.
            if (version == Version.V3)
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var gzipStream = new GZipStream(memoryStream, CompressionLevel.Optimal))
                    {
                        gzipStream.Write(data, 0, data.Length);
                        gzipStream.Flush();
                    }

                    payload = memoryStream.ToArray();
                }
            }

            byte[] payloadLength = payload.Length.ToBE();
            Buffer.BlockCopy(payloadLength, 0, result, offset, payloadLength.Length);
            offset += payloadLength.Length;

            if (version == Version.V3)
            {
                byte[] dataLength = data.Length.ToBE();
                Buffer.BlockCopy(dataLength, 0, result, offset, dataLength.Length);
                offset += dataLength.Length;
            }

            // The payload starts four bytes past offset, so the checksum slot is still zero when
            // the CRC over the whole array is computed; the CRC then fills that slot. The payload
            // must fit within size, or BlockCopy throws.
            Buffer.BlockCopy(payload, 0, result, offset + 4, payload.Length);

            byte[] checksum = result.ToCRC().ToBE();
            Buffer.BlockCopy(checksum, 0, result, offset, checksum.Length);

            return result;
        }

        /// <summary>
        /// Searches from securityOffset to the end, first for the V2/V3 magic and then for the V1
        /// magic, and returns the absolute position. When neither is found, the result is
        /// securityOffset - 1.
        /// </summary>
        public static long FindHeaderOffset(BinaryReader reader, long securityOffset)
        {
            reader.Seek(securityOffset, SeekOrigin.Begin);

            int remaining = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
            var content = new ReadOnlySpan<byte>(reader.ReadBytes(remaining));
            long index = content.IndexOf(new ReadOnlySpan<byte>(VXHeader));

            if (index < 0)
            {
                index = content.IndexOf(new ReadOnlySpan<byte>(V1Header));
            }

            return securityOffset + index;
        }

        public static Header ReadHeader(BinaryReader reader, long offset)
        {
            reader.Seek(offset, SeekOrigin.Begin);

            byte[] shared = SharedHeader;

            if (new ReadOnlySpan<byte>(reader.ReadBytes(shared.Length)).SequenceCompareTo(new ReadOnlySpan<byte>(shared)) != 0)
            {
                throw new InvalidDataException("Cannot find shared datastore header");
            }

            // The byte after the shared magic tells the formats apart: A continues the V1 magic
            // and S ends the V2/V3 magic. Any other byte leaves the defaults of V1 and DefaultSize
            // / 1024 pages.
            byte marker = reader.ReadByte();
            var header = new Header(offset);

            if (marker == 'A')
            {
                byte[] v1 = V1Header;
                // Compares the seven remaining V1 magic bytes, from index 5 to 11.
                byte[] rest = reader.ReadBytes(7);

                if (new ReadOnlySpan<byte>(rest).SequenceCompareTo(new ReadOnlySpan<byte>(v1, shared.Length + 1, v1.Length - shared.Length - 1)) != 0)
                {
                    throw new InvalidDataException("Incorrect version 1 datastore header");
                }
            }
            else if (marker == 'S')
            {
                // The version is stored as an ASCII digit, so '3' reads as 51, which is V3.
                header.Version = (Version)reader.ReadChar();
                header.PaddedLength = reader.ReadUInt16BE();
            }

            return header;
        }

        /// <summary>
        /// The caller supplies the version instead of it being read from the store, and it decides
        /// how the fields are parsed. The caller's array is modified: its checksum bytes are zeroed
        /// before the CRC is recomputed.
        /// </summary>
        public static byte[] ReadPayload(byte[] store, Version version = Version.V3)
        {
            var reader = new BinaryReader(new MemoryStream(store));
            int headerLength = V1Header.Length;

            if (version != Version.V1)
            {
                headerLength = VXHeader.Length + 1;
            }

            reader.ReadBytes(headerLength);

            byte[] payload = null;

            if (version == Version.V1)
            {
                // V1 data runs up to the first zero byte.
                string text = reader.ReadNullTerminatedAsciiString();
                payload = Encoding.UTF8.GetBytes(text);
            }
            else
            {
                byte[] emptyChecksum = new byte[4];

                // The page count is read and discarded.
                reader.ReadUInt16BE();
                uint storedLength = reader.ReadUInt32BE();
                uint originalLength = 0u;

                if (version == Version.V3)
                {
                    originalLength = reader.ReadUInt32BE();
                }

                uint checksum = reader.ReadUInt32BE();
                // Zeroes the checksum slot in store so the CRC is computed the same way GetBytes
                // computed it.
                Buffer.BlockCopy(emptyChecksum, 0, store, (int)reader.BaseStream.Position - 4, emptyChecksum.Length);

                if (storedLength > reader.BaseStream.Length - reader.BaseStream.Position)
                {
                    throw new InvalidDataException("Datastore payload length exceeds the available data");
                }

                if (version == Version.V2)
                {
                    payload = reader.ReadBytes((int)storedLength);
                }
                else if (version == Version.V3)
                {
                    // Caps the decompressed size before reading. Exactly originalLength bytes are
                    // taken, and a stream that ends early raises EndOfStreamException.
                    if (originalLength > (uint)Array.MaxLength)
                    {
                        throw new InvalidDataException("Datastore original length exceeds the supported size");
                    }

                    using (var memoryStream = new MemoryStream(reader.ReadBytes((int)storedLength)))
                    using (var outputStream = new MemoryStream())
                    {
                        using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                        {
                            byte[] chunk = new byte[81920];
                            long remaining = originalLength;

                            while (remaining > 0)
                            {
                                int read = gzipStream.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));

                                if (read == 0)
                                {
                                    throw new EndOfStreamException();
                                }

                                outputStream.Write(chunk, 0, read);
                                remaining -= read;
                            }

                            gzipStream.Flush();
                        }

                        payload = outputStream.ToArray();
                    }
                }
                else
                {
                    throw new InvalidDataException("Incorrect version in datastore header");
                }

                // The checksum covers the whole store, padding included, with its own slot zeroed.
                uint actual = store.ToCRC();

                if (checksum != actual)
                {
                    throw new InvalidDataException($"Datastore checksum does not match {checksum} != {actual}");
                }
            }

            reader.Close();

            return payload;
        }

        /// <summary>
        /// Position of a header found by ReadHeader, plus its format version and its padded size in
        /// 1024-byte pages.
        /// </summary>
        public struct Header
        {
            public long Offset;
            public Version Version;
            public int PaddedLength;

            public Header(long offset)
            {
                Offset = offset;
                Version = Version.V1;
                PaddedLength = DefaultSize / 1024;
            }
        }

        public enum Version : byte
        {
            /// <summary>
            /// The values are the ASCII codes of the digits 1 to 3, matching the byte GetBytes
            /// writes.
            /// </summary>
            V1 = 49,
            V2 = 50,
            V3 = 51,
        }
    }
}
