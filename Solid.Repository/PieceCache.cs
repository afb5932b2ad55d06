/*
 * Keeps a size-bounded on-disk copy of pieces read from non-file locations, keyed by each piece's
 * digest. ToReadableStream makes callers for one digest wait their turn, then ToReadableStreamInt
 * returns the cached file on a hit, or on a miss downloads the piece into memory and writes it to
 * the cache. The byte count and the eviction queue change only under lock(this). A count of zero
 * triggers Populate to rebuild both from disk, and GarbageCollect evicts oldest files first.
 */
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Uris;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Solid.Repository;

public class PieceCache
{
    /// <summary>
    /// One single-count semaphore per digest hex string while a request for it is in progress.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> processingDigests = new();
    /// <summary>
    /// Paths in eviction order: oldest write time first from Populate, then each newly cached piece
    /// appended at the end.
    /// </summary>
    private Queue<string> fileQueue = new();
    private long used;
    public readonly long Capacity;
    private readonly string cacheDir;
    private int hit;
    private int miss;
    private int collect;

    public PieceCache(string cacheDir, long capacity)
    {
        Capacity = capacity;
        this.cacheDir = cacheDir;
    }
    public int Hit => hit;
    public int Miss => miss;
    public int Collect => collect;

    /// <summary>
    /// Callers hold lock(this). Evicts from the head of fileQueue until used falls to 80% of
    /// Capacity (Capacity 1000 gives a target of 800), then removes directories that hold no files.
    /// </summary>
    private void GarbageCollect()
    {
        Interlocked.Increment(ref collect);
        DateTime startTime = DateTime.UtcNow;
        int filesEvicted = 0;
        long bytesEvicted = 0;
        long targetSize = Convert.ToInt64(Capacity * 0.8);

        while (used > targetSize && fileQueue.Count > 0)
        {
            string file = fileQueue.Dequeue();
            long size = new FileInfo(file).Length;
            used -= size;
            bytesEvicted += size;
            filesEvicted++;
            File.Delete(file);
        }
        if (bytesEvicted > 0)
        {
            foreach (var dir in Directory.EnumerateDirectories(cacheDir, "*", SearchOption.AllDirectories))
            {
                if (Directory.GetFiles(dir).Length == 0)
                {
                    Directory.Delete(dir);
                }
            }
            TimeSpan elapsed = DateTime.UtcNow - startTime;
            Log.Report(LogMessageType.Information, "Piece cache collected",
            new OrderedDictionary<string, object>
            {
                { "BytesEvicted", bytesEvicted },
                { "CacheCapacity", Capacity },
                { "CacheUsed", used! },
                { "FilesEvicted", filesEvicted },
                { "ElapsedTime", elapsed.TotalSeconds }
            });
        }
    }
    /// <summary>
    /// Rebuilds fileQueue and used from every *.solidpiece file under cacheDir, creating the
    /// directory if it is missing; does nothing when Capacity is zero.
    /// </summary>
    private void Populate()
    {
        if (Capacity == 0)
        {
            return;
        }

        DateTime startTime = DateTime.UtcNow;
        var cacheDir = new DirectoryInfo(this.cacheDir);

        if (!cacheDir.Exists)
        {
            cacheDir.Create();
        }

        fileQueue = new Queue<string>(cacheDir.EnumerateFiles("*.solidpiece", SearchOption.AllDirectories).OrderBy(file => file.LastWriteTimeUtc).Select(file => file.FullName));

        used = fileQueue.Sum(file => new FileInfo(file).Length);
        TimeSpan elapsed = DateTime.UtcNow - startTime;

        Log.Report(LogMessageType.Information, "Piece cache populated",
        new OrderedDictionary<string, object>
        {
            { "CacheDir", this.cacheDir },
            { "CacheSize", Capacity },
            { "CacheUsed", used! },
            { "ElapsedTime", elapsed.TotalSeconds }
        });
    }

    /// <summary>
    /// Path is cacheDir + first two hex digits + "/" + digest + ".solidpiece", so cacheDir must end
    /// with a separator. An index past the last digest throws InvalidDataException.
    /// </summary>
    public string GetCachePath(MetaFile meta, int index)
    {
        if (index >= meta.Pieces.Digests.Count)
        {
            throw new InvalidDataException("Release contains more data than expected");
        }
        byte[] digest = meta.Pieces.Digests[index];
        string digestString = digest.ToHexString();
        return $"{cacheDir}{digestString.Substring(0, 2)}/{digestString}.solidpiece";
    }

    public static readonly int[] RetryDelay = {0, 1, 2, 2, 5};

    private UriStream ToReadableStreamInt(Uri pieceLocation, MetaFile meta, int index)
    {
        string cachePath = GetCachePath(meta, index);
        MemoryStream memStream;

        // A failure while opening the cached copy is only logged, and the call falls through to a
        // fresh download.
        try
        {
            if (File.Exists(cachePath))
            {
                UriStream fromCache = new Uri(cachePath).ToReadableStream();
                Interlocked.Increment(ref hit);
                return fromCache;
            }
        }
        catch (Exception ex)
        {
            Log.Report(LogMessageType.Warning, ex);
        }

        Interlocked.Increment(ref miss);
        using UriStream sourceStream = pieceLocation.ToReadableStream();
        // The whole piece is buffered in memory; Convert.ToInt32 throws OverflowException when the
        // source is longer than int.MaxValue.
        memStream = new MemoryStream(Convert.ToInt32(sourceStream.Length));
        sourceStream.CopyTo(memStream);
        Retry.Do(() =>
        {
            lock (this)
            {
                try
                {
                    // A piece larger than Capacity is returned from memory without being cached.
                    if (memStream.Length <= Capacity)
                    {
                        if (used == 0)
                        {
                            Populate();
                        }
                        // The new piece is added before the check, so GarbageCollect also makes
                        // room for it.
                        used += memStream.Length;
                        if (used > Capacity)
                        {
                            GarbageCollect();
                        }
                        memStream.Position = 0;
                        new Uri(cachePath).Save(memStream);
                        fileQueue.Enqueue(cachePath);
                    }
                }
                catch
                {
                    // Zeroing used makes the next attempt rescan the disk through Populate.
                    used = 0;
                    throw;
                }
            }
        }, RetryDelay);
        // Save read memStream to its end, so it is rewound; the cache path is attached even when
        // nothing was cached.
        memStream.Position = 0;
        return new UriStream(memStream, memStream.Length, new Uri(cachePath), null);
    }

    /// <summary>
    /// Reads straight from the source when caching is off, Capacity is zero or the piece is at a
    /// file URI. Otherwise a later caller for the same digest waits, then finds the file the
    /// earlier one wrote.
    /// </summary>
    public UriStream ToReadableStream(StorageSettings settings, MetaFile meta, int index)
    {
        Uri pieceLocation = Piece.GetLocation(settings.Location, meta, index, Release.PieceFormat);
        if (!settings.PieceCache || Capacity == 0 || pieceLocation.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
        {
            return pieceLocation.ToReadableStream();
        }

        string digest = meta.Pieces.Digests[index].ToHexString();
        var semaphore = processingDigests.GetOrAdd(digest, _ => new SemaphoreSlim(1, 1));

        try
        {
            semaphore.Wait();
            return ToReadableStreamInt(pieceLocation, meta, index);
        }
        finally
        {
            semaphore.Release();
            processingDigests.TryRemove(digest, out _);
        }
    }
}
