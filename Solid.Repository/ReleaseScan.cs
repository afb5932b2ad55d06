/*
 * Splits a release, the concatenation of the files listed in a MetaFile, into pieces by running
 * several workers in parallel over byte ranges of it and merging their results. Run trims the
 * worker count so each range meets a minimum size, gives each worker a ReleaseStream seeked to its
 * range, and collects each completed piece as a WorkerResult in that worker's own list. A worker
 * that reaches its range end keeps reading, one piece length at a time, until its last piece ends
 * exactly where a later worker's piece begins. Merge then keeps one chain of adjacent pieces and
 * drops the overlap. Run relies on TotalLength, which Prepare sets in the shown subclasses.
 */
using Newtonsoft.Json;
using Solid.Common;
using Solid.Common.Expression;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Solid.Repository
{
    public abstract class ReleaseScan
    {
        /// <summary>
        /// Result for one piece found by a worker: its digest, its start in the unpadded release,
        /// its count of data bytes, and pad ranges given relative to the piece until Merge moves
        /// them to release positions.
        /// </summary>
        public class WorkerResult
        {
            public WorkerResult(byte[] digest, long offset, int size, List<MetaFile.PadRange> padding)
            {
                Digest = digest;
                Offset = offset;
                Size = size;
                Padding = padding;
            }

            public byte[] Digest
            {
                get;
                private set;
            }

            public long Offset
            {
                get;
                private set;
            }

            public int Size
            {
                get;
                private set;
            }

            public List<MetaFile.PadRange> Padding
            {
                get;
                private set;
            }
        }

        public abstract class Worker
        {
            /// <summary>
            /// OnSplit receives each completed piece with its pad ranges; the same Piece is reused
            /// for the next piece, so the callback must take what it needs before returning.
            /// </summary>
            public delegate void splitDelegate(Piece piece, List<MetaFile.PadRange> padding);
            public splitDelegate OnSplit;

            protected MetaFile meta;
            protected Piece currentPiece;

            public abstract void Start(long offset);
            public abstract void Process(byte[] buffer, int bufferUsed);
            public abstract void Final();

            protected Worker(MetaFile meta)
            {
                this.meta = meta;
                this.currentPiece = new Piece(this.meta);
            }
        }

        /// <summary>
        /// One result list per worker, indexed by worker; each list is locked when its worker
        /// writes to it and when CanStitchWorker reads it from another thread.
        /// </summary>
        private readonly List<List<WorkerResult>> workerResults;

        protected readonly MetaFile meta;

        private long totalProcessed;
        private long totalOverlap;
        private long splitSize;
        private int numberOfWorkers;

        public abstract Worker CreateWorker();

        public abstract void Prepare();

        protected ReleaseScan(MetaFile meta)
        {
            workerResults = new List<List<WorkerResult>>();
            this.meta = meta;
        }

        /// <summary>
        /// Case-insensitive match on rollsum; null, empty or any other text falls back to Fixed.
        /// </summary>
        public static ReleaseScanType TypeFromString(string str)
        {
            if (!string.IsNullOrEmpty(str) && str.ToLowerInvariant() == "rollsum")
            {
                return ReleaseScanType.Rollsum;
            }
            return ReleaseScanType.Fixed;
        }

        public static ReleaseScan CreateScanner(MetaFile meta, ReleaseScanType scanType)
        {
            ReleaseScan scanner;
            if (scanType == ReleaseScanType.Rollsum)
            {
                scanner = new ReleaseScanRollsum(meta);
            }
            else
            {
                scanner = new ReleaseScanFixed(meta);
            }
            return scanner;
        }

        /// <summary>
        /// Sum of file lengths in unpadded bytes, set by Prepare; Run and RunWorker divide this
        /// range among the workers.
        /// </summary>
        public long TotalLength
        {
            get;
            protected set;
        }

        /// <summary>
        /// Interlocked.Add with zero reads the 64-bit counters atomically while workers still add
        /// to them, so progress can be polled from another thread.
        /// </summary>
        public long OverlapTotalLength => Interlocked.Add(ref totalOverlap, 0);

        public long Processed => Interlocked.Add(ref totalProcessed, 0);

        /// <summary>
        /// Clears the digests, padding and masks in meta so a new scan starts from an empty piece
        /// list.
        /// </summary>
        public void Reset()
        {
            meta.Pieces.Digests.Clear();
            meta.StripPadding();
            meta.Masks.Clear();
        }

        /// <summary>
        /// Lowers the worker count until each share of TotalLength is at least PieceLength times
        /// Piece.RangeMinimum, stopping at one. If that minimum were 4 MiB, a 10 MiB release asked
        /// for 8 workers gets 2, since 10/3 is under 4 and 10/2 is 5.
        /// </summary>
        private int CalculateSplit(int splits)
        {
            var minimumSize = meta.PieceLength * Piece.RangeMinimum;
            for (; splits > 1; splits--)
            {
                if (((TotalLength / splits) >= minimumSize))
                {
                    break;
                }
            }
            return splits;
        }

        /// <summary>
        /// Tells whether a worker may stop. The last worker always may; otherwise the end of its
        /// last piece is compared with the first piece at or beyond that point, searching the later
        /// workers' lists in order. An exact match means the chains join, and a later start means
        /// they cannot join there. If no later worker has reached that point yet, the answer is
        /// false and the worker keeps reading.
        /// </summary>
        private bool CanStitchWorker(int workerIndex)
        {
            if ((workerIndex + 1) > (this.workerResults.Count - 1))
            {
                return true;
            }
            var currentWorkerResults = this.workerResults[workerIndex];
            long currentOffset = 0;
            lock (currentWorkerResults)
            {
                var item = currentWorkerResults[currentWorkerResults.Count - 1];
                currentOffset = item.Offset + item.Size;
            }
            for (int n = workerIndex + 1; n < this.workerResults.Count; n++)
            {
                var nextWorkerResults = this.workerResults[n];
                lock (nextWorkerResults)
                {
                    foreach (var nextWorkerItem in nextWorkerResults)
                    {
                        if (nextWorkerItem.Offset >= currentOffset)
                        {
                            if ((currentOffset > 0) && (nextWorkerItem.Offset != currentOffset))
                            {
                                return false;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void RunWorker(StorageSettings source, List<WorkerResult> results, int workerIndex)
        {
            long workerOverlap = 0;
            using (var releaseStream = new ReleaseStream(meta, source))
            {
                // Each worker reads splitSize bytes of its own, and the last takes the remainder
                // of the integer division. For TotalLength 10 and three workers, splitSize is 3
                // and the ranges are 0-2, 3-5 and 6-9.
                var splitStart = Math.Max(splitSize * workerIndex, 0);
                var splitEnd = Math.Min(splitSize * (workerIndex + 1), TotalLength - 1);
                if (workerIndex == (numberOfWorkers - 1))
                {
                    splitEnd = TotalLength - 1;
                }
                var splitOffset = splitStart;
                var worker = CreateWorker();
                // splitOffset is captured by the callback and advanced by each piece's data size,
                // so every result records where its piece starts in the unpadded release.
                worker.OnSplit = (Piece currentPiece, List<MetaFile.PadRange> padding) =>
                {
                    var size = currentPiece.DataUsed;
                    lock (results)
                    {
                        results.Add(new WorkerResult(
                            currentPiece.Digest(padding),
                            splitOffset,
                            size,
                            padding
                        ));
                    }
                    splitOffset += size;
                };
                var buffer = new byte[meta.PieceLength];
                releaseStream.Seek(splitStart, SeekOrigin.Begin);
                worker.Start(splitStart);
                var currentOffset = splitStart;
                for (;;)
                {
                    // Reads stop at splitEnd and never exceed one piece length at a time; once
                    // splitEnd is the last byte and it has been read, count is zero and the loop
                    // ends.
                    var count = (int)Math.Min(splitEnd - currentOffset + 1, buffer.Length);
                    var length = releaseStream.Read(buffer, 0, count);
                    if (length <= 0)
                    {
                        break;
                    }
                    worker.Process(buffer, length);
                    currentOffset += length;
                    Interlocked.Add(ref this.totalProcessed, length);
                    if (currentOffset > splitEnd)
                    {
                        // Past the range end the worker stops only where its chain meets a later
                        // worker's. Otherwise it reads one more piece length, capped at the
                        // release end, and counts the extra bytes as overlap.
                        if (CanStitchWorker(workerIndex))
                        {
                            break;
                        }
                        Interlocked.Add(ref this.totalOverlap, meta.PieceLength);
                        workerOverlap += meta.PieceLength;
                        splitEnd += meta.PieceLength;
                        splitEnd = Math.Min(splitEnd, TotalLength - 1);
                    }
                }
                // The last worker, and one that found no point to stitch at, ran to the end: give its last piece.
                if (workerIndex == (numberOfWorkers - 1) || currentOffset >= TotalLength)
                {
                    worker.Final();
                }
                Log.Report(LogMessageType.Verbose,
                    "Worker complete",
                    new OrderedDictionary<string, object> {
                        { "workerIndex", workerIndex },
                        { "workerOverlap", workerOverlap },
                        { "startOffset", splitStart },
                        { "endOffset", splitEnd },
                        { "bytesScanned", (splitEnd - splitStart + 1) }
                    }
                );
            }
        }

        /// <summary>
        /// Resets counters and result lists, settles the worker count, runs one worker per range in
        /// parallel with at most that many threads, and returns the merged piece list. Throws when
        /// meta lists no files.
        /// </summary>
        public List<WorkerResult> Run(StorageSettings source, int numberOfWorkers)
        {
            if (meta.Files.Count == 0)
            {
                throw new InvalidDataException("No files found");
            }

            totalOverlap = 0;
            totalProcessed = 0;
            numberOfWorkers = CalculateSplit(numberOfWorkers);
            this.numberOfWorkers = numberOfWorkers;
            splitSize = (TotalLength / numberOfWorkers);
            workerResults.Clear();
            for (int n = 0; n < numberOfWorkers; n++)
            {
                workerResults.Add(new List<WorkerResult>());
            }

            Log.Report(LogMessageType.Verbose,
                "Initialize workers",
                new OrderedDictionary<string, object> { { "workers", numberOfWorkers } }
            );

            System.Threading.Tasks.Parallel.For(
                0,
                numberOfWorkers,
                new System.Threading.Tasks.ParallelOptions
                {
                    MaxDegreeOfParallelism = numberOfWorkers
                },
                i => RunWorker(source, workerResults[i], i)
            );
            return Merge();
        }

        /// <summary>
        /// Joins the workers' lists in worker order into one chain. Pieces starting before the
        /// expected offset were also covered by an earlier worker and are dropped, while a piece
        /// starting after it throws. For example, with worker 0 ending at 12 and worker 1 giving
        /// pieces at 10 and 12, the piece at 10 is dropped.
        /// </summary>
        private List<WorkerResult> Merge()
        {
            var releasePieces = new List<WorkerResult>();
            long expectedOffset = -1;
            for (int n = 0; n < workerResults.Count; n++)
            {
                var workerPieces = workerResults[n];
                foreach (var piece in workerPieces)
                {
                    Log.Report(LogMessageType.Verbose,
                        "Building piece list",
                        new OrderedDictionary<string, object> {
                            { "discarded", (piece.Offset < expectedOffset) },
                            { "digest", piece.Digest.ToHexString() },
                            { "offset", piece.Offset },
                            { "size", piece.Size }
                        }
                    );
                    if (piece.Offset >= expectedOffset)
                    {
                        if ((expectedOffset > 0) && (piece.Offset != expectedOffset))
                        {
                            throw new InvalidDataException($"Invalid offset (actual: {piece.Offset} expected: {expectedOffset})")
                            ;
                        }
                        expectedOffset = piece.Offset + piece.Size;
                        // Pad ranges are relative to their piece; adding the piece's index times
                        // PieceLength places them in the padded release, changing the ranges in
                        // place.
                        var releaseOffset = (long)releasePieces.Count * meta.PieceLength;
                        foreach (var region in piece.Padding)
                        {
                            region.Offset += releaseOffset;
                        }
                        releasePieces.Add(piece);
                    }
                }
            }
            return releasePieces;
        }
    }
}
