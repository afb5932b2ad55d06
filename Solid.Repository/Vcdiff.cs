/*
 * Builds VCDIFF deltas that turn pieces of a source release into pieces of a target release,
 * writing one delta piece per distinct target digest. For each target piece, Create reads the
 * piece, checks its digest, picks the closest source piece by comparing index bitfields, and
 * encodes against a window of up to three adjacent source pieces. The encoder reports which part
 * of the window it used, so the saved piece records only the source pieces it needs. GetLocation
 * names each output from the release ids and the target digest. Work runs in index ranges, each
 * borrowing pooled buffers and streams.
 */
using Solid.Common;
using Solid.Common.Logging;
using Solid.Common.Expression;
using Solid.Common.Extensions;
using Solid.VCDiff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Encoder = Solid.VCDiff.Encoder;

namespace Solid.Repository
{
    public class VCDiff
    {
        /// <summary>
        /// Number of delta pieces written and their total saved size in bytes; masked and duplicate
        /// pieces are not counted.
        /// </summary>
        public class CreateResponse
        {
            public CreateResponse(int pieces, long size)
            {
                Pieces = pieces;
                Size = size;
            }

            public int Pieces
            {
                get;
                private set;
            }

            public long Size
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Expands the format template with the source and target ids, also given as infoHash, and
        /// the target piece's digest in hex, then joins the result to rootLocation. An index beyond
        /// the target's digests throws.
        /// </summary>
        public static Uri GetLocation(Uri rootLocation, MetaFile sourceMeta, MetaFile targetMeta, int targetIndex, string format)
        {
            if (targetIndex >= targetMeta.Pieces.Digests.Count)
            {
                throw new InvalidDataException("Release contains more data than expected");
            }
            var path = format.ExpandExpression(
                ExpressionFunctionFlags.None,
                new Dictionary<string, object>
                    {
                        {
                            "source", new Dictionary<string, object>
                            {
                                { "id", sourceMeta.Id },
                                { "infoHash", sourceMeta.Id }
                            }
                        },
                        {
                            "target", new Dictionary<string, object>
                            {
                                { "id", targetMeta.Id },
                                { "infoHash", targetMeta.Id },
                                {
                                    "digest", targetMeta.Pieces.Digests[targetIndex].ToHexString()
                                }
                            }
                        }
                    }
            );
            // If the expanded path's first segment is delta, in any case and with backslashes read
            // as slashes, a trailing delta segment is removed from the root so the joined location
            // does not repeat it.
            if (string.Equals(
                     path.Replace("\\", "/").TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                     "delta",
                     StringComparison.OrdinalIgnoreCase
                )
            )
            {
                rootLocation = rootLocation.StripTrailingSegment("delta");
            }
            return rootLocation.Join(path);
        }

        public static CreateResponse Create(
            MetaFile sourceMeta,
            BitField[] sourceIndexFilter,
            StorageSettings source,
            MetaFile targetMeta,
            StorageSettings target,
            BitField updatePathMask,
            StorageSettings output)
        {
            long deltaSize = 0;
            int deltaPieces = 0;
            int totalPieces = targetMeta.Pieces.Digests.Count;
            int processedPieces = 0;
            
            // Pieces are processed in index ranges; Piece.ForEach replaces RangeForEach when a
            // mask is given and the source is not File storage.
            Piece.forEachDelegate forEach = Piece.RangeForEach;
            if ((updatePathMask != null) && (source.Storage != StorageType.File))
            {
                forEach = Piece.ForEach;
            }
            
            // Pools let each range reuse pieces, buffers and open release streams left by earlier
            // ranges instead of allocating per piece.
            var currentPool = new ObjectPool<Piece>(() => new Piece(targetMeta));
            var outputPool = new ObjectPool<Piece>(() => new Piece(targetMeta));
            // Room for three full source pieces, the most the window below can hold.
            var sourceWindowPool = new ObjectPool<byte[]>(() => new byte[sourceMeta.PieceLength * 3]);
            var bitFieldPool = new ObjectPool<BitField>(() => new BitField(Index.FilterSize));
            var sourceStreamPool = new ObjectPool<ReleaseStream>(() => new ReleaseStream(sourceMeta, source));
            var targetStreamPool = new ObjectPool<ReleaseStream>(() => new ReleaseStream(targetMeta, target));
            var diffStreamPool = new ObjectPool<MemoryStream>(() => new MemoryStream(sourceMeta.PieceLength + 8192));

            forEach(
                targetMeta.Pieces.Digests.Count,
                AppConstants.ConcurrentRequests,
                AppConstants.UpdateInterval,
                () =>
                {
                    // Interlocked.Add with zero reads the counter atomically while ranges update
                    // it.
                    Log.Report(Interlocked.Add(ref processedPieces, 0), totalPieces, "Creating");
                },
                (start, end) =>
                {
                    var sourceWindow = sourceWindowPool.GetObject();
                    var sourceIndex = bitFieldPool.GetObject();
                    var sourceIndexMatch = bitFieldPool.GetObject();
                    var currentPiece = currentPool.GetObject();
                    var outputPiece = outputPool.GetObject();
                    var diffStream = diffStreamPool.GetObject();
                    var sourceStream = sourceStreamPool.GetObject();
                    var targetStream = targetStreamPool.GetObject();
                    
                    for (var n = start; n <= end; n++)
                    {
                        // Pieces outside the mask still count as processed, so progress reaches
                        // the total.
                        if ((updatePathMask != null) && (!updatePathMask.GetAt(n)))
                        {
                            Log.Report(
                                LogMessageType.Verbose,
                                "Piece delta masked",
                                new OrderedDictionary<string, object> {
                                    { "TargetIndex", n }
                                }
                            );
                            Interlocked.Increment(ref processedPieces);
                            continue;
                        }

                        // Only the first index with a given digest gets a delta, and later copies
                        // are skipped; the mask is passed to the lookup as well.
                        int firstMatch = targetMeta.FirstIndexByDigest(targetMeta.Pieces.Digests[n], updatePathMask);
                        if (firstMatch != n)
                        {
                            Log.Report(
                                LogMessageType.Verbose,
                                "Duplicate piece",
                                new OrderedDictionary<string, object> {
                                    { "TargetIndex", n },
                                    { "FirstIndex", firstMatch }
                                }
                            );
                            Interlocked.Increment(ref processedPieces);
                            continue;
                        }

                        currentPiece.Load(targetStream, n);
                        var digest = currentPiece.Digest(n);

                        // The loaded target data must hash to the recorded digest before it is
                        // indexed; a mismatch throws DigestMismatchException carrying both digests
                        // in hex.
                        if (!digest.SequenceEqual(targetMeta.Pieces.Digests[n] )) 
                        {
                            throw new DigestMismatchException("Digest mismatch", targetMeta.Pieces.Digests[n].ToHexString(), digest.ToHexString(), n);
                        }
                        currentPiece.Index(sourceIndex, n);
                        // GetClosestMatch compares this piece's index bits with the source
                        // filters, returning the best source index and, through matchCount, how
                        // many bits matched.
                        var closestSourceIndex = Index.GetClosestMatch(sourceIndexFilter, sourceIndex, out var matchCount, sourceIndexMatch);

                        var sourceCount = 0;
                        // The window is the closest source piece and its neighbours, clipped to
                        // the ends: a closest index of 0 gives pieces 0 and 1 only.
                        var leftSourceIndex = Math.Max(closestSourceIndex - 1, 0);
                        var rightSourceIndex = Math.Min(closestSourceIndex + 1, sourceMeta.Pieces.Digests.Count - 1);
                        var inboundMap = new List<int>();
                        var inboundCount = 0;
                        var inboundSize = 0;
                        var unpaddedOffset = sourceMeta.PaddedToUnpadded(sourceMeta.GetOffsetByIndex(leftSourceIndex));
                        sourceStream.Seek(unpaddedOffset, SeekOrigin.Begin);
                        // inboundMap holds where each source piece starts within the window,
                        // counting only unpadded bytes: pieces holding 4, 4 and 3 bytes give a map
                        // of 0, 4, 8 and an inboundSize of 11.
                        for(int i = leftSourceIndex; i <= rightSourceIndex; i++) 
                        {
                            var sourceIndexPadding = sourceMeta.IndexPadLength(i);
                            var currentPieceSourceFillLength = sourceMeta.PieceLength - sourceIndexPadding;
                            inboundSize += currentPieceSourceFillLength;
                            inboundMap.Add(inboundCount);
                            inboundCount += currentPieceSourceFillLength;
                        }
                        // The source pieces are contiguous in the unpadded stream, so one read
                        // from the left piece's start fills the window; read is the count actually
                        // returned and bounds what the encoder uses.
                        var read = sourceStream.Read(sourceWindow, 0, inboundSize);
                        
                        // The pooled stream still holds the previous piece's delta, so it is
                        // emptied first.
                        diffStream.Position = 0;
                        diffStream.SetLength(0);
                        
                        var codeWriter = new CodeTableWriter(diffStream);
                        codeWriter.Reset(read, inboundMap);
                        
                        currentPiece.VCDiffDeflate(codeWriter, sourceWindow, read, sourceWindow.Length);
                        diffStream.Flush();

                        // When the delta refers to source data, the range is narrowed to the
                        // pieces it touches. leftSourceIndex moves to the map entry returned by
                        // RebaseOffsetNearestLeft for the referenced start. When the referenced
                        // range ends no later than the last map entry, rightSourceIndex comes from
                        // RebaseOffsetNearestRight for its last byte. sourceCount is the span
                        // between them, never below zero.
                        if (codeWriter.SourceWindowRequired)
                        {
                            var inboundOffsetIndex = inboundMap.IndexOf(codeWriter.RebaseOffsetNearestLeft(codeWriter.RebaseOffset));
                            if ((codeWriter.RebaseOffset + codeWriter.RebaseSize - 1) <= inboundMap.Last())
                            {
                                rightSourceIndex = leftSourceIndex + inboundMap.IndexOf(codeWriter.RebaseOffsetNearestRight(codeWriter.RebaseOffset + codeWriter.RebaseSize - 1));
                            }
                            leftSourceIndex += inboundOffsetIndex;
                            sourceCount = Math.Max(rightSourceIndex - leftSourceIndex + 1, 0);
                        } 
                        else
                        {
                            // Without any source reference the delta stands alone and is recorded
                            // with no source pieces.
                            leftSourceIndex = 0;
                            rightSourceIndex = 0;
                            sourceCount = 0;
                        }
                        
                        var outputLocation = VCDiff.GetLocation(output.Location, sourceMeta, targetMeta, n, Release.DeltaFormat);
                        
                        // GetBuffer exposes the stream's backing array, and Length limits the load
                        // to the bytes written.
                        outputPiece.LoadRaw(diffStream.GetBuffer(), 0, (int)diffStream.Length, Piece.Flag.None, leftSourceIndex, sourceCount);
                        // Every output is VCDiff; GZip and AES256 are added only when the output
                        // settings ask for them.
                        var outputFlags = Piece.Flag.VCDiff;
                        if (output.Flags.HasFlag(Piece.Flag.GZip))
                        {
                            outputFlags |= Piece.Flag.GZip;
                        }
                        if (output.Flags.HasFlag(Piece.Flag.AES256))
                        {
                            outputFlags |= Piece.Flag.AES256;
                        }
                        
                        int pieceSize = 0;
                        // Saving is retried with the shared delays, and pieceSize, the saved size,
                        // is added to deltaSize.
                        Retry.Do(() =>
                        {
                            pieceSize = outputPiece.Save(n, outputLocation, outputFlags, output.Password);
                        }, AppConstants.RetryDelay);

                        Interlocked.Add(ref deltaSize, pieceSize);
                        
                        // MatchPercent is the share of this piece's set index bits that matched
                        // the chosen source.
                        Log.Report(
                            LogMessageType.Verbose,
                            "Piece delta created",
                            new OrderedDictionary<string, object>
                            {
                                { "TargetIndex", n },
                                { "SourceIndex", closestSourceIndex },
                                { "SourceCount", sourceCount },
                                { "MatchPercent", (double)matchCount / (double)sourceIndex.GetCardinality() },
                                { "TargetSize", currentPiece.DataUsed },
                                { "DeltaSize", pieceSize }
                            }
                        );
                        Interlocked.Increment(ref processedPieces);
                        Interlocked.Increment(ref deltaPieces);
                    }
                    
                    // Pooled objects go back only after the whole range, so one set serves every
                    // piece in the range.
                    currentPool.PutObject(currentPiece);
                    outputPool.PutObject(outputPiece);
                    sourceWindowPool.PutObject(sourceWindow);
                    bitFieldPool.PutObject(sourceIndex);
                    bitFieldPool.PutObject(sourceIndexMatch);
                    diffStreamPool.PutObject(diffStream);
                    sourceStreamPool.PutObject(sourceStream);
                    targetStreamPool.PutObject(targetStream);
                }
            );
            return new CreateResponse(deltaPieces, deltaSize);
        }
    }
}
