using System;
using System.IO;

namespace Solid.Common.IO
{
    // Writes through a BinaryWriter into a new byte array (used by the Mach-O blobs and load commands)
    public static class BinaryWriterExtensions
    {
        public static byte[] WriteToArray(Action<BinaryWriter> action)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    action(writer);
                }
                return stream.ToArray();
            }
        }
    }

    public static class StreamExtensions
    {
        public static byte[] WriteToArray(Action<MemoryStream> action)
        {
            using (var stream = new MemoryStream())
            {
                action(stream);
                return stream.ToArray();
            }
        }

        public static void ReadFromArray(this byte[] data, Action<BinaryReader> action)
        {
            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                action(reader);
            }
        }

        public static void ReadFromArray(this byte[] data, Action<MemoryStream> action)
        {
            using (var stream = new MemoryStream(data))
            {
                action(stream);
            }
        }
    }

    // A write-only stream that keeps nothing and counts the bytes written (Length), for size estimates
    public class NullStream : Stream
    {
        private long length;
        private long position;

        public override bool CanRead => false;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => length;
        public override long Position { get => position; set => position = value; }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin)
        {
            position = origin switch { SeekOrigin.Begin => offset, SeekOrigin.Current => position + offset, _ => length + offset };
            return position;
        }

        public override void SetLength(long value) => length = value;

        public override void Write(byte[] buffer, int offset, int count)
        {
            position += count;
            length = Math.Max(length, position);
        }
    }
}
