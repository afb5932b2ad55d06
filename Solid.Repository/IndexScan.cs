/*
 * Wraps GearHashChunker with slice sizes of 64, 512 and 65536 bytes and a 64 KiB buffer of its
 * own, passing each chunk on through OnSlice. The MD5 instance is exposed for slice handlers; the
 * slice array is reused, so handlers must finish with it before returning.
 */
using System.Security.Cryptography;

namespace Solid.Repository;

public class IndexScan
{
    public static readonly int MinSize = 64;
    public static readonly int AvgSize = 512;
    public static readonly int MaxSize = 65536;

    public HashAlgorithm MD5Algorithm { get; private set; }

    private readonly GearHashChunker chunker;
    private readonly byte[] currentSlice;

    public delegate void sliceDelegate(byte[] slice, int bytesUsed);
    public sliceDelegate? OnSlice;

    public IndexScan()
    {
        currentSlice = new byte[MaxSize];
        MD5Algorithm = MD5.Create();
        chunker = new GearHashChunker(MinSize, AvgSize, MaxSize, currentSlice)
        {
            OnChunk = (chunk, chunkUsed) =>
            {
                OnSlice?.Invoke(chunk, chunkUsed);
            }
        };
    }

    public void Process(byte[] buffer, int bufferUsed)
    {
        chunker.Process(buffer, bufferUsed);
    }

    public void Final()
    {
        chunker.Final();
    }

    public void Reset()
    {
        chunker.Reset();
    }
}
