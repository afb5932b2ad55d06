/*
 * Presents a release as one seekable byte stream of its unpadded data by chaining per-index
 * streams through IndexedStream. In File storage each index is a file of the release, opened from
 * the settings' location; in Piece storage each index is a stored piece loaded into one shared
 * Piece. SeekFromStart maps an absolute offset to an index and a position inside it, moving within
 * the open stream when it can. Read and Seek both retry on failure with the delays in
 * AppConstants.RetryDelay.
 */
using Newtonsoft.Json;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solid.Repository
{
    public class ReleaseStream : IndexedStream
    {
        /// <summary>
        /// Sum of file lengths without padding, fixed at construction and returned by Length in
        /// both storage modes.
        /// </summary>
        private readonly long totalLength;
        private Piece currentPiece;
        /// <summary>
        /// Index of the stream GotoStream last opened, or -1 after a failed switch, letting a seek
        /// within that index avoid reopening it.
        /// </summary>
        private int lastIndex = -1;

        public MetaFile Meta { get; private set; }
        public StorageSettings Settings { get; private set; }

        public ReleaseStream(MetaFile meta, StorageSettings settings)
        {
            this.Meta = meta;
            this.Settings = settings;
            foreach (var file in meta.Files)
            {
                totalLength += file.Length;
            }
            if (settings.Storage == StorageType.File)
            {
                OnStreamByIndex =
                    (int index, long indexPosition) =>
                    {
                        if ((index < 0) || (index >= meta.Files.Count))
                        {
                            return null;
                        }
                        var file = meta.Files[index];
                        Stream result = null;
                        // Empty files get an empty stream instead of being opened from the
                        // location, which keeps indexes aligned with meta.Files.
                        if (file.Length == 0)
                        {
                            result = new ZeroStream(0);
                        }
                        else if ((settings.Location != null) && (!string.IsNullOrEmpty(settings.Location.AbsoluteUri)))
                        {
                            result = UriExtensions.ToReadableStream(
                                UriExtensions.Join(settings.Location, file.Name),
                                indexPosition
                            );
                        }
                        else
                        {
                            throw new KeyNotFoundException("Location not found for " + file.Name);
                        }
                        return result;
                    };
            }
            else
            {
                currentPiece = new Piece(meta);
                OnStreamByIndex =
                    (int index, long indexPosition) =>
                    {
                        // Indexes outside the piece list yield null rather than throwing.
                        if ((index < 0) || (index >= meta.Pieces.Digests.Count))
                        {
                            return null;
                        }
                        // Each index reloads the shared currentPiece, so only one piece's data is
                        // held at a time.
                        currentPiece.Load(settings, index);
                        var stream = currentPiece.ToReadableStream(Piece.Flag.None, index);
                        stream.Seek(indexPosition, SeekOrigin.Begin);
                        return stream;
                    };
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A piece exists only in Piece storage, hence the null-conditional call.
                currentPiece?.Dispose();
                currentPiece = null;
                Meta = null;
            }
            base.Dispose(disposing);
        }

        protected override bool GotoStream(int nextIndex, long indexPosition)
        {
            var result = base.GotoStream(nextIndex, indexPosition);
            if (result)
            {
                lastIndex = nextIndex;
            }
            else
            {
                lastIndex = -1;
            }
            return result;
        }

        private long SeekFromStart(long offset)
        {
            if (Settings.Storage == StorageType.File)
            {
                var index = Meta.FileIndexByUnpaddedOffset(offset, out long start);
                // A different file or a backward move reopens the stream at the in-file position;
                // a forward move within the open file seeks relative to its current position and
                // throws if the stream does not land on start.
                if ((index != lastIndex) || (Position > offset))
                {
                    if (!GotoStream(index, start))
                    {
                        throw new ArgumentOutOfRangeException($"Offset out of bounds/failed to find stream ({offset})");
                    }
                }
                else
                {
                    var seekOffset = start - currentStream.Position;
                    if ((seekOffset != 0) && (currentStream.Seek(seekOffset, SeekOrigin.Current) != start))
                    {
                        throw new ArgumentOutOfRangeException($"Offset out of bounds/internal seek failure ({offset})");
                    }
                }
                this.SetPosition(offset);
                return this.Position;
            }

            long pieceStart = 0;
            for (var n = 0; n < Meta.Pieces.Digests.Count; n++)
            {
                // Each piece holds PieceLength minus its padding of unpadded data: with
                // PieceLength 4 and pad lengths 0, 0 and 1, the pieces cover offsets 0-3, 4-7 and
                // 8-10, so offset 9 maps to piece 2 at position 1.
                var end = pieceStart + Meta.PieceLength - Meta.IndexPadLength(n) - 1;
                if ((offset >= pieceStart) && (offset <= end))
                {
                    var piecePosition = (offset - pieceStart);
                    if ((n != lastIndex) || (Position > offset))
                    {
                        if (!GotoStream(n, piecePosition))
                        {
                            throw new ArgumentOutOfRangeException($"Offset out of bounds/failed to find stream ({offset})");
                        }
                    }
                    else
                    {
                        var seekOffset = piecePosition - currentStream.Position;
                        if ((seekOffset != 0) && (currentStream.Seek(seekOffset, SeekOrigin.Current) != piecePosition))
                        {
                            throw new ArgumentOutOfRangeException($"Offset out of bounds/internal seek failure ({offset})");
                        }
                    }
                    this.SetPosition(offset);
                    return this.Position;
                }
                pieceStart = end + 1;
            }

            // Offsets past the last piece, including one equal to Length, throw.
            throw new ArgumentOutOfRangeException($"Offset out of bounds ({offset})");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Keeps the position from before the read, because a failed attempt may have advanced
            // it. Each retry seeks back with Retry.None, so the seek does not retry inside the
            // read's own retries, and the count from the successful attempt is returned.
            var originalPosition = base.Position;
            var firstAttempt = true;
            var bytesRead = 0;
            Retry.Do(
                () =>
                {
                    // In case of an error after the beginning, we need to reset the position.
                    if (firstAttempt == false)
                    {
                        Seek(originalPosition, SeekOrigin.Begin, Retry.None);
                    }
                    firstAttempt = false;
                    bytesRead = base.Read(buffer, offset, count);
                },
                AppConstants.RetryDelay
            );
            return bytesRead;
        }

        private long Seek(long offset, SeekOrigin origin, int[] retryDelay)
        {
            // Adjust for seek to position
            long seekToPosition = 0;
            // Converts the origin to an absolute offset; End and Current add to Length and
            // Position, so a negative offset moves back from them.
            switch (origin)
            {
                case SeekOrigin.Begin:
                    seekToPosition = offset;
                    break;

                case SeekOrigin.End:
                    seekToPosition = this.Length + offset;
                    break;

                case SeekOrigin.Current:
                    seekToPosition = this.Position + offset;
                    break;
            }

            long retVal = 0;
            // Work though retry
            Retry.Do(() =>
            {
                retVal = SeekFromStart(seekToPosition);

            }, retryDelay);
            return retVal;

        }

        /// <summary>
        /// Seeks to the specified position in the available data.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="origin">The origin.</param>
        /// <returns>
        /// The position within the available data.
        /// </returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return Seek(offset, origin, AppConstants.RetryDelay);
        }

        public override long Length
        {
            get
            {
                return totalLength;
            }
        }
    }
}
