/*
 * Cuts a release into pieces at content-defined boundaries found by a gear hash chunker, so
 * boundaries depend on the data rather than on fixed positions. Each chunk is written into the
 * worker's Piece and reported through OnSplit with one pad range filling the piece up to
 * PieceLength.
 */
using Solid.Common;
using System;
using System.Collections.Generic;

namespace Solid.Repository
{
    public class ReleaseScanRollsum : ReleaseScan
    {
        public ReleaseScanRollsum(MetaFile meta)
            : base(meta)
        {
        }

        public override Worker CreateWorker()
        {
            return new WorkerRollsum(meta);
        }

        public override void Prepare()
        {
            // HashPadding is turned off, and TotalLength is the plain sum of file lengths, since
            // padding is added per chunk rather than per file.
            meta.Pieces.HashPadding = false;
            meta.InitPadding(true);
            TotalLength = 0;
            foreach (var file in meta.Files)
            {
                TotalLength += file.Length;
            }
        }

        public class WorkerRollsum : Worker
        {
            private readonly GearHashChunker chunker;

            public WorkerRollsum(MetaFile meta)
                : base(meta)
            {
                // Smearing the high bit of PieceLength - 1 downward and then subtracting half
                // leaves the largest power of two below PieceLength. For PieceLength 1048576 that
                // is 524288, used as the average size, and halving again gives a minimum of
                // 262144. A minimum of 1024 or less throws.
                var minSize = meta.PieceLength - 1;
                minSize |= minSize >> 1;
                minSize |= minSize >> 2;
                minSize |= minSize >> 4;
                minSize |= minSize >> 8;
                minSize |= minSize >> 16;
                minSize = minSize - (minSize >> 1);

                var avgSize = minSize;

                minSize = minSize - (minSize >> 1);

                if (minSize <= 1024)
                {
                    throw new ArgumentException("Minimum size less than 1MB");
                }

                this.chunker = new GearHashChunker(
                    minSize,
                    avgSize,
                    meta.PieceLength,
                    currentPiece.Data)
                {
                    OnChunk = (byte[] chunk, int chunkUsed) =>
                    {
                        currentPiece.DataUsed = chunkUsed;
                        var padding = new List<MetaFile.PadRange>();
                        if (chunkUsed < meta.PieceLength)
                        {
                            padding.Add(new MetaFile.PadRange(chunkUsed, meta.PieceLength - chunkUsed));
                        }
                        OnSplit?.Invoke(currentPiece, padding);
                    }
                };
            }

            /// <summary>
            /// No positioning is needed, because boundaries depend only on the bytes seen.
            /// </summary>
            public override void Start(long offset)
            {
            }

            public override void Process(byte[] buffer, int bufferUsed)
            {
                chunker.Process(buffer, bufferUsed);
            }

            public override void Final()
            {
                chunker.Final();
            }
        }
    }
}
