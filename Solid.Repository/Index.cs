/*
 * Builds, stores and compares per-piece similarity filters for a release. Create scans the release
 * data in parallel ranges, cuts it into content-defined slices with IndexScan, and for every slice
 * sets one of 65536 bits, chosen by the first two bytes of the slice's MD5, in the filter of each
 * piece the slice overlaps. Save writes a signature followed by gzip data holding a big-endian
 * filter count and each filter's 8192 bytes; Load checks the signature and reverses this.
 * GetClosestMatch picks the stored filter sharing the most set bits with a query.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Uris;

namespace Solid.Repository;

public class Index
{
    private static readonly byte[] signatureV1 = [0xdd, 0x30, 0xf3, 0x31];

    /// <summary>
    /// 65536 bits stored as 8192 bytes, so every 16-bit slice hash value has its own bit.
    /// </summary>
    public const int FilterSize = 65536;
    public const int FilterSizeBytes = 8192;

    /// <summary>
    /// Returns the index of the filter whose intersection with bits has the most set bits, and that
    /// count through closestMatch. The strict comparison keeps the first of equal filters, and
    /// since closestMatch starts at -1 the first filter wins even when every intersection is empty.
    /// A supplied tempBitField is overwritten and saves one allocation per call.
    /// </summary>
    public static int GetClosestMatch(BitField[] indexFilter, BitField bits, out int closestMatch,
        BitField tempBitField = null)
    {
        var idx = -1;
        closestMatch = -1;

        if (indexFilter.Length == 0)
        {
            throw new InvalidDataException("Index filter empty");
        }

        tempBitField ??= new BitField(FilterSize);
        for (var i = 0; i < indexFilter.Length; i++)
        {
            tempBitField.Copy(bits);
            tempBitField.And(indexFilter[i]);
            var cardinality = tempBitField.GetCardinality();
            if (cardinality <= closestMatch) continue;
            closestMatch = cardinality;
            idx = i;
        }

        return idx;
    }

    public static BitField[] Create(MetaFile meta, StorageSettings source)
    {
        var numberOfSlices = meta.Pieces.Digests.Count;

        long totalProcessed = 0;
        long totalLength = 0;

        var filters = new BitField[numberOfSlices];
        for (var i = 0; i < numberOfSlices; i++)
            filters[i] = new BitField(FilterSize);

        foreach (var file in meta.Files)
        {
            totalLength += file.Length;
        }

        // report progress
        var updateSpan = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
        using var reporter = new NonRentrantTimer(_ =>
        {
            var progress = Math.Min(Interlocked.Add(ref totalProcessed, 0) / (double)totalLength, 0.99);
            Log.Report(progress, "Creating");
        }, null, updateSpan, updateSpan);

        // split file into N pieces
        var numberOfSplits = Piece.RangeCalculateSplits(meta.Pieces.Digests.Count, AppConstants.ConcurrentRequests);
        Log.Report(LogMessageType.General, "Initialize range workers", new OrderedDictionary<string, object?>
        {
            { "workers", numberOfSplits }
        });
        Parallel.For(0, numberOfSplits, new ParallelOptions
        {
            MaxDegreeOfParallelism = numberOfSplits
        }, i =>
        {
            // Each range opens its own ReleaseStream and IndexScan, so workers share only the
            // filters and the progress counter.
            using var backingStream = new ReleaseStream(meta, source);
            // make sure window never runs out of bytes
            var slicesToSkip = 3;
            // Ranges start at equal fractions of the total length and run three MaxSize lengths
            // into the next range, which covers the three leading slices that the next range
            // skips. Example: totalLength 1,000,000 in 4 splits gives range 1 the bytes 250,000 to
            // 696,607; the last range stops at totalLength - 1.
            var startOffset = totalLength / numberOfSplits * i;
            var endOffset = Math.Min(totalLength / numberOfSplits * (i + 1) + IndexScan.MaxSize * slicesToSkip - 1, totalLength - 1);
            if (i == numberOfSplits - 1) endOffset = totalLength - 1;

            backingStream.Seek(startOffset, SeekOrigin.Begin);
            var current = startOffset;
            var sliceOffset = startOffset;
            var sliceLastPieceIndex = 0;
            var sliceLastPieceOffset = 0L;
            var bufferSize = meta.PieceLength;
            var buffer = new byte[bufferSize];
            var splitter = new IndexScan();
            splitter.OnSlice += (slice, bytesUsed) =>
            {
                // skip leading slices that overlap the previous range
                if (startOffset > 0 && slicesToSkip > 0)
                {
                    slicesToSkip--;
                    sliceOffset += bytesUsed;
                    return;
                }

                // compute slice hash
                var hash = splitter.MD5Algorithm.ComputeHash(slice, 0, bytesUsed);

                // index slice in piece(s)
                Tuple<int, long> begin;
                try
                {
                    // The lookup resumes from the piece found for the previous slice; if it throws
                    // ArgumentOutOfRangeException it is retried from piece 0.
                    begin = meta.PieceIndexByUnpaddedOffsetRolling(sliceOffset, sliceLastPieceIndex, sliceLastPieceOffset);
                }
                catch (ArgumentOutOfRangeException)
                {
                    begin = meta.PieceIndexByUnpaddedOffsetRolling(sliceOffset, 0, 0);
                }
                // The slice's last byte gives the last piece, so a slice crossing a piece edge
                // marks every piece it touches.
                var end = meta.PieceIndexByUnpaddedOffsetRolling(sliceOffset + bytesUsed - 1, begin.Item1, begin.Item2);
                sliceLastPieceIndex = end.Item1;
                sliceLastPieceOffset = end.Item2;

                // The first two MD5 bytes, little-endian, give a value from 0 to 65535, matching
                // FilterSize. SetAtAtomic is used because overlapping ranges write the same
                // filters from several workers; setting a bit twice has no further effect.
                var hashValue = hash[0] | (hash[1] << 8);
                for (var pieceIndex = begin.Item1; pieceIndex <= end.Item1; pieceIndex += 1)
                    filters[pieceIndex].SetAtAtomic(hashValue, true);
                sliceOffset += bytesUsed;
            };

            while (current <= endOffset)
            {
                // Reads never pass endOffset, and a read returning no bytes ends the range early.
                var currentSize = (int)Math.Min((endOffset - current) + 1, buffer.Length);
                var processed = backingStream.Read(buffer, 0, currentSize);
                if (processed <= 0) break;

                splitter.Process(buffer, processed);
                current += processed;
                Interlocked.Add(ref totalProcessed, processed);
            }

            splitter.Final();
        });

        // done
        return filters;
    }

    /// <summary>
    /// The whole gzip payload is decompressed into memory before parsing; a read shorter than 8192
    /// bytes means the data holds fewer filters than its count states.
    /// </summary>
    public static BitField[] Load(Uri? indexUri)
    {
        var signature = new byte[signatureV1.Length];
        BitField[]? filters = null;

        using (var inputStream = indexUri.ToReadableStream())
        {
            inputStream.ReadExactly(signature, 0, signatureV1.Length);
            if (!signature.SequenceEqual(signatureV1))
            {
                throw new InvalidDataException($"Invalid index file ({indexUri})");
            }

            using var workStream = new MemoryStream();
            using (var gzip = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                gzip.CopyTo(workStream);
            }

            workStream.Position = 0;
            var buffer = new byte[FilterSizeBytes];
            var numberOfSlices = workStream.ReadInt32BE();
            filters = new BitField[numberOfSlices];
            for (var idx = 0; idx < numberOfSlices; idx += 1)
            {
                if (workStream.Read(buffer, 0, FilterSizeBytes) != FilterSizeBytes)
                {
                    throw new InvalidDataException($"Index file underflow ({indexUri})");
                }
                filters[idx] = new BitField(buffer);
            }
        }

        return filters;
    }

    public static long Save(BitField[] indexFilter, Uri indexUri)
    {
        var indexSize = 0L;
        // Each retry rebuilds the whole file in a new MemoryStream, so a failed upload is repeated
        // from scratch. The gzip stream is opened with leaveOpen so workStream outlives it, and
        // the returned size counts the signature too.
        Retry.Do(() =>
        {
            // compress filters
            using var workStream = new MemoryStream(FilterSizeBytes * indexFilter.Length + signatureV1.Length + FilterSizeBytes);
            workStream.Write(signatureV1);

            using (var gzip = new GZipStream(workStream, CompressionLevel.Optimal, true))
            {
                gzip.WriteInt32BE(indexFilter.Length);
                for (var i = 0; i < indexFilter.Length; i++)
                {
                    var bits = indexFilter[i].ToBytes();
                    gzip.Write(bits, 0, bits.Length);
                }
                gzip.Flush();
            }

            // upload, once the compressor has written its last block and trailer
            workStream.Flush();
            indexSize = workStream.Position;
            workStream.Position = 0;
            indexUri.Save(workStream);
        }, AppConstants.RetryDelay);

        return indexSize;
    }
}
