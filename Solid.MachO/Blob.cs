/*
 * Holds a generic big-endian blob: a 32-bit magic and a 32-bit total length, followed by raw
 * payload bytes. Its read, size and write methods are virtual so subclasses can override them.
 */
using System;
using System.IO;

using Solid.Common.Extensions;
using Solid.Common.IO;
using System.Runtime.InteropServices;
namespace Solid.MachO
{
    public class Blob
    {
        public byte[] Data;
        public uint Magic;

        public Blob()
        {
        }

        public Blob(uint magic)
        {
            Magic = magic;
        }

        public Blob(Blob b)
        {
            Copy(b);
        }

        /// <summary>
        /// The header is the magic plus the length field, 8 bytes in total.
        /// </summary>
        public static uint HeaderSize => (uint)(Marshal.SizeOf<int>() * 2);

        public byte[] DataWithHeader => BinaryWriterExtensions.WriteToArray(Write);

        public virtual void Copy(Blob b)
        {
            Magic = b.Magic;
            // Shares the same array rather than duplicating it.
            Data = b.Data;
        }

        public virtual void Read(BinaryReader reader)
        {
            Magic = reader.ReadUInt32BE();
            var length = reader.ReadUInt32BE();
            // The stored length includes the 8-byte header, so a length of 20 yields 12 payload
            // bytes; for a length of 8 or less, Data is left as it was.
            if (length > HeaderSize)
            {
                Data = reader.ReadBytes((int)(length - HeaderSize));
            }
        }

        /// <summary>
        /// Returns the same total that Write emits, header plus payload, e.g. 8 + 12 = 20.
        /// </summary>
        public virtual uint Calculate()
        {
            var length = HeaderSize;
            if (Data != null)
            {
                length += (uint)Data.Length;
            }
            return length;
        }

        public virtual void Write(BinaryWriter writer)
        {
            var length = HeaderSize;
            if (Data != null)
            {
                length += (uint)Data.Length;
            }
            writer.WriteUInt32BE(Magic);
            writer.WriteUInt32BE(length);
            if (Data != null)
            {
                writer.Write(Data);
            }
        }
    }
}
