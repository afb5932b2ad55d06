/*
 * Wraps another stream so reads and writes can time out, the length can be found later from a URI,
 * and an extra action runs on close. Most members delegate directly to the wrapped stream.
 */
using System;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.Common.Uris;

public class UriStream : Stream
{
    readonly Stream originalStream;
    readonly Action closeAction;
    readonly Uri streamUri;
    long streamLength;

    public UriStream(Stream stream, long length, Uri location, Action close = null)
    {
        originalStream = stream;
        // A negative length means unknown. Length then asks the URI once and caches the answer.
        streamLength = length;
        streamUri = location;
        closeAction = close;
        // Both timeouts start as infinite, so Read and Write wait without limit until a caller
        // sets a value in milliseconds.
        ReadTimeout = WriteTimeout = System.Threading.Timeout.Infinite;
    }

    public override bool CanRead => originalStream.CanRead;
    public override bool CanSeek => originalStream.CanSeek;
    public override bool CanWrite => originalStream.CanWrite;

    public override long Length
    {
        get
        {
            if (streamLength < 0)
                streamLength = streamUri.Info(false).Length;
            return streamLength;
        }
    }

    public override long Position
    {
        get => originalStream.Position;
        set => originalStream.Position = value;
    }

    public override bool CanTimeout => true;
    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }

    public override void Flush()
    {
        originalStream.Flush();
    }

    public override void Close()
    {
        // Base Close calls Dispose(true), which disposes the wrapped stream, and closeAction runs
        // after that. Because Stream.Dispose calls Close, the action also runs when the stream is
        // disposed.
        base.Close();
        originalStream.Close();
        closeAction?.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            originalStream.Dispose();
        base.Dispose(disposing);
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException("SetLength not supported");
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // The read runs as an async read so Wait can bound it by ReadTimeout. On timeout the token
        // is cancelled and TimeoutException is thrown. A failed read surfaces from Wait as an
        // AggregateException.
        var task = originalStream.ReadAsync(buffer, offset, count, cancellationTokenSource.Token);
        if (!task.Wait(ReadTimeout, cancellationTokenSource.Token))
        {
            cancellationTokenSource.Cancel();
            throw new TimeoutException("Timeout while waiting for stream read");
        }
        return task.Result;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return originalStream.Seek(offset, origin);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        var cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // Uses the same bounded-wait pattern as Read, limited by WriteTimeout.
        if (!originalStream.WriteAsync(buffer, offset, count, cancellationTokenSource.Token).Wait(WriteTimeout, cancellationTokenSource.Token))
        {
            cancellationTokenSource.Cancel();
            throw new TimeoutException("Timeout while waiting for stream write");
        }
    }
}
