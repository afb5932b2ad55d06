/*
 * Wraps an output stream and updates a running CRC-32 with every byte written, then passes the
 * write on to the base stream, so Crc gives the checksum of everything written so far. Reading
 * throws NotSupportedException. Seeking, length and flushing go straight to the base stream and
 * leave the checksum unchanged.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;

/// <summary>
/// Stream that calculates CRC32 of all traffic going out through it.
/// This stream doesn't support reading.
/// </summary>

namespace Solid.DMG
{
    public class CrcCalculatorStream : Stream
    {
        private readonly Stream BaseStream;
        private Crc32 Checksum = new Crc32();

        public CrcCalculatorStream(Stream BaseStream)
        {
            this.BaseStream = BaseStream;
        }

        /// Result CRC32
        public long Crc
        {
            get { return Checksum.Value; }
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return this.BaseStream.Length; }
        }

        public override long Position
        {
            get { return this.BaseStream.Position; }
            set { this.BaseStream.Position = value; }
        }

        public override void Flush()
        {
            BaseStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Seeking moves only the base stream. The CRC still covers bytes in the order they
            // were written, not their final layout in the file.
            return BaseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            BaseStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The checksum is updated before forwarding, so if the base write throws, the CRC
            // already includes these bytes.
            Checksum.Update(new ArraySegment<byte>(buffer, offset, count));
            BaseStream.Write(buffer, offset, count);
        }
    }
}
