/*
 * Computes, stores and loads a per-piece bitmap for a target release in which a set bit marks a
 * target piece that does not match the source release. Create checks target pieces in parallel
 * ranges; the stored format is a four-byte signature followed by the raw BitField bytes,
 * uncompressed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Uris;

namespace Solid.Repository;

public class Mask
{
    private static readonly byte[] signatureV1 = [0x31, 0xa9, 0x2f, 0xd1];

    public static BitField Create(MetaFile sourceMeta, StorageSettings source, MetaFile targetMeta)
    {
        var totalPieces = targetMeta.Pieces.Digests.Count;
        var processedPieces = 0;
        var mask = new BitField(targetMeta.Pieces.Digests.Count);

        // Each call of the range callback opens its own Piece and source ReleaseStream and handles
        // pieces start to end inclusive; the mask is shared, so bits are set with SetAtAtomic.
        Piece.RangeForEach(targetMeta.Pieces.Digests.Count,
            AppConstants.ConcurrentRequests,
            AppConstants.UpdateInterval,
            () => Log.Report(Interlocked.Add(ref processedPieces, 0), totalPieces, "Creating"),
            (start, end) =>
            {
                using var targetPiece = new Piece(targetMeta);
                using var sourceStream = new ReleaseStream(sourceMeta, source);
                for (var pieceIndex = start; pieceIndex <= end; pieceIndex++)
                {
                    var isSet = false;

                    // rebase target pieces
                    var requests = targetMeta.BuildStorageRequests(pieceIndex);
                    // A piece is marked as soon as one of its storage requests fails to rebase
                    // onto the source, and the source is then not read for it.
                    foreach (var request in requests)
                    {
                        if (request.Rebase(sourceMeta)) continue;

                        isSet = true;
                        break;
                    }

                    // compare target with source
                    if (isSet == false)
                    {
                        // Otherwise the requests are loaded from the source and the resulting
                        // digest is compared with the target's recorded digest; any difference
                        // sets the bit.
                        targetPiece.Load(sourceStream, requests);
                        if (!targetPiece.Digest(pieceIndex).SequenceEqual(targetMeta.Pieces.Digests[pieceIndex]))
                            isSet = true;
                    }
                    mask.SetAtAtomic(pieceIndex, isSet);
                    Interlocked.Increment(ref processedPieces);
                }
            }
        );

        return mask;
    }

    public static BitField Load(Uri? maskUri)
    {
        // A null Uri yields null instead of reading.
        if (maskUri == null) return null;

        var signature = new byte[signatureV1.Length];
        BitField bits = null;

        using (var inputStream = maskUri.ToReadableStream())
        {
            inputStream.ReadExactly(signature, 0, signatureV1.Length);
            if (!signature.SequenceEqual(signatureV1))
                throw new InvalidDataException($"Invalid mask file ({maskUri})");

            using var workStream = new MemoryStream();
            // Everything after the signature is read as the bit array, which depends on the stream
            // reporting its Length.
            var bitsBuffer = new byte[inputStream.Length - inputStream.Position];
            inputStream.ReadExactly(bitsBuffer);

            bits = new BitField(bitsBuffer);
        }

        return bits;
    }

    public static void Save(BitField mask, Uri maskUri)
    {
        // Retried as a whole, with the bytes taken from mask again on each attempt.
        Retry.Do(() =>
        {
            var bits = mask.ToBytes();
            using var workStream = new MemoryStream(signatureV1.Length + bits.Length);
            workStream.Write(signatureV1, 0, signatureV1.Length);
            workStream.Write(bits, 0, bits.Length);
            workStream.Position = 0;

            maskUri.Save(workStream);
        }, AppConstants.RetryDelay);
    }
}
