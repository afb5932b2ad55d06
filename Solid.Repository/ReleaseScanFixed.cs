/*
 * Cuts a release into pieces at fixed boundaries, every PieceLength bytes of the padded stream.
 * Prepare sums file lengths and gives padding only to the last non-empty file, enough to round the
 * total up to a whole piece. The worker then walks its byte range file by file, keeping its place
 * in the padded stream so it can tell where each piece ends, and records each file's padding as a
 * range inside the piece that holds it.
 */
using Solid.Common.IO;
using System;
using System.Collections.Generic;

namespace Solid.Repository
{
    public class ReleaseScanFixed : ReleaseScan
    {
        public ReleaseScanFixed(MetaFile meta)
            : base(meta)
        {
        }

        public override Worker CreateWorker()
        {
            return new WorkerFixed(meta);
        }

        public override void Prepare()
        {
            meta.Pieces.HashPadding = MetaFile.Config.HashPadding;
            meta.InitPadding(false);
            long count = 0;
            var fileIndex = 0;
            var lastFileIndex = meta.Files.FindLastIndex(f => f.Length > 0); // an empty last file is never reached by Process
            TotalLength = 0;
            foreach (var file in meta.Files)
            {
                TotalLength += file.Length;
                count += file.Length;
                // Bytes needed to reach the next piece boundary, or zero when count is already a
                // multiple: with PieceLength 4 and files of 5 and 2 bytes, count is 7 at the last
                // file and padLength is (4 - 3) % 4 = 1.
                int padLength = (int)((meta.PieceLength - (count % meta.PieceLength)) % meta.PieceLength);
                // When every file is empty, lastFileIndex is -1 and no file receives padding.
                if (fileIndex != lastFileIndex)
                {
                    file.Padding = 0;
                }
                else
                {
                    file.Padding = padLength;
                }
                count += file.Padding.GetValueOrDefault();
                fileIndex++;
            }
        }

        public class WorkerFixed: Worker
        {
            /// <summary>
            /// Position within the current piece counted in padded bytes, so a file's padding
            /// advances it too; a piece is complete once it reaches PieceLength.
            /// </summary>
            private int currentPiecePaddedOffset;
            private int currentFileIndex;
            private long currentFileOffset;
            private List<MetaFile.PadRange> padding = new List<MetaFile.PadRange>();

            public WorkerFixed(MetaFile meta)
                : base(meta)
            {
            }

            /// <summary>
            /// Hands the finished piece and its pad ranges to OnSplit, then empties the piece and
            /// starts a new padding list, because the callback's result keeps the old list.
            /// </summary>
            private void ProcessPiece()
            {
                OnSplit?.Invoke(currentPiece, padding);
                currentPiece.ResetData();
                currentPiecePaddedOffset = 0;
                padding = new List<MetaFile.PadRange>();
            }

            /// <summary>
            /// Finds the file holding the unpadded offset and where that offset falls inside a
            /// piece. With PieceLength 4, files of 5 and 2 bytes and offset 6, the second file
            /// matches at file offset 1, giving padded piece offset (5 + 1) % 4 = 2. Empty files
            /// never match, and offsets past the data throw.
            /// </summary>
            public override void Start(long offset)
            {
                long totalPaddedOffset = 0;
                long totalUnpaddedCount = 0;
                currentFileIndex = 0;
                foreach (var file in meta.Files)
                {
                    if ((offset >= totalUnpaddedCount) && (offset < (totalUnpaddedCount + file.Length)))
                    {
                        currentFileOffset = offset - totalUnpaddedCount;
                        currentPiecePaddedOffset = (int)((totalPaddedOffset + currentFileOffset) % meta.PieceLength);
                        return;
                    }
                    totalPaddedOffset += file.Length + file.Padding.GetValueOrDefault();
                    totalUnpaddedCount += file.Length;
                    currentFileIndex++;
                }
                throw new ArgumentOutOfRangeException($"Unable to find offset ({offset})");
            }

            public override void Process(byte[] buffer, int bufferUsed)
            {
                int bufferOffset = 0;
                int overflow = 0;
                var currentFile = meta.Files[currentFileIndex];

                // Each pass consumes the smallest of what is left in the buffer, in the current
                // file and in the current piece, so a step never crosses a file end or a piece
                // boundary. An empty file gives a zero-length step that lands straight on its end
                // and is passed over.
                while (bufferOffset < bufferUsed)
                {
                    var sourceLength = bufferUsed - bufferOffset;
                    var fileLength = currentFile.Length - currentFileOffset;
                    var pieceLength = meta.PieceLength - currentPiecePaddedOffset;
                    var count = (int)Math.Min(Math.Min(sourceLength, fileLength), pieceLength);

                    bufferOffset += count;
                    currentFileOffset += count;
                    currentPiecePaddedOffset += count;

                    if (currentFileOffset >= currentFile.Length)
                    {
                        if (currentFile.Padding > 0)
                        {
                            // The pad range's offset is relative to the current piece; Merge later
                            // shifts it to its place in the whole release.
                            padding.Add(new MetaFile.PadRange(currentPiecePaddedOffset, (int)currentFile.Padding));
                            currentPiecePaddedOffset += (int)currentFile.Padding;
                        }
                        currentFileIndex++;
                        currentFileOffset = 0;
                        if (currentFileIndex < meta.Files.Count)
                        {
                            currentFile = meta.Files[currentFileIndex];
                        }
                        else
                        {
                            currentFile = null;
                        }
                    }
                
                    // overflow marks the first buffer byte not yet copied into a piece. The bytes
                    // from there to bufferOffset complete this piece, and any bytes left after the
                    // loop go into the next, partial piece.
                    if (currentPiecePaddedOffset >= meta.PieceLength)
                    {
                        currentPiece.Append(buffer, overflow, bufferOffset - overflow);
                        overflow = bufferOffset;
                        ProcessPiece();
                    }
                }
                currentPiece.Append(buffer, overflow, bufferOffset - overflow);
            }

            public override void Final()
            {
                // Only a piece holding data or padding is emitted; a worker that ended exactly on
                // a boundary has nothing left.
                if (this.currentPiecePaddedOffset > 0)
                {
                    ProcessPiece();
                }
            }
        }

    }
}
