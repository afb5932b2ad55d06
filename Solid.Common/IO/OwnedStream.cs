using System;
using System.IO;

namespace Solid.Common.IO
{
    /// <summary>
    /// Passes every call to the inner stream; disposing it also disposes the owner of that stream (e.g. an HttpResponseMessage).
    /// Its Position is the start the inner stream was opened at plus the bytes read and sought, as for a local file.
    /// </summary>
    public class OwnedStream : Stream
    {
        readonly Stream inner;
        readonly IDisposable owner;
        long position;

        public OwnedStream(Stream inner, IDisposable owner, long start)
        {
            this.inner = inner;
            this.owner = owner;
            position = start;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            position += read;
            return read;
        }

        public override async System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            var read = await inner.ReadAsync(buffer, offset, count, cancellationToken);
            position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            var before = inner.Position;
            position += inner.Seek(offset, origin) - before;
            return position;
        }
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                owner?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
