/*
 * Greedily encodes a target buffer as a delta against a source buffer. Reset hashes every whole
 * 16-byte block of the source. Encode slides a rolling hash over the target and, at each position,
 * asks the source hash, and optionally a hash of target bytes already passed, for the longest
 * match. A match of at least 32 bytes yields an ADD of skipped bytes and a COPY. Leftover bytes
 * become one ADD, then the writer outputs the window and its length is checked against the input.
 */
using System;
using Solid.Common;

namespace Solid.VCDiff;

public class Encoder
{
    private const int MinMatchSize = 32;

    protected readonly BlockHash blockHash;
    protected readonly BlockHash targetBlockHash;
    private int sourceDataSize;
    protected readonly BlockHash.Match bestMatch;
    /// <summary>
    /// Both hashes are sized from maxSourceSize, so with target matching enabled the target must
    /// not be larger.
    /// </summary>
    public Encoder(int maxSourceSize)
    {
        blockHash = new BlockHash(maxSourceSize);
        targetBlockHash = new BlockHash(maxSourceSize);
        bestMatch = new BlockHash.Match();
    }

    public void Reset(byte[] sourceData, int sourceDataSize)
    {
        this.sourceDataSize = sourceDataSize;
        blockHash.Reset(sourceData, 0, sourceDataSize);
        blockHash.Scan(sourceDataSize);
    }

    public void Reset(byte[] sourceData)
    {
        Reset(sourceData, sourceData.Length);
    }

    public void Encode(byte[] data, int size, bool lookForTargetMatches, CodeTableWriter writer)
    {
        ArgumentOutOfRangeException.ThrowIfZero(size);

        var targetCopyCandidatePosition = 0;
        var nextEncodePosition = 0;

        if (size >= BlockHash.BlockSize)
        {
            if (lookForTargetMatches)
            {
                // Offsets are shifted by sourceDataSize, so target positions follow the source in
                // the copy address space.
                targetBlockHash.Reset(data, sourceDataSize, size);
            }
            // Last position where a whole block starts. Example: size 100 gives 84.
            var lastValid = size - BlockHash.BlockSize;
            var hashValue = BuzHash.Hash(data, targetCopyCandidatePosition, BlockHash.BlockSize);
            do
            {
                var newPosition = EncodeCopyBestMatch(
                    hashValue, data,
                    targetCopyCandidatePosition,
                    nextEncodePosition,
                    size - nextEncodePosition,
                    targetBlockHash,
                    lookForTargetMatches,
                    writer);
                // A match is at least 32 bytes and so always ends past 0, letting 0 signal no
                // match.
                if (newPosition > 0)
                {
                    // Match was found
                    nextEncodePosition = newPosition;
                    targetCopyCandidatePosition = nextEncodePosition;
                    // Stop now if we've used up the whole buffer
                    if (targetCopyCandidatePosition > lastValid)
                    {
                        break;
                    }
                    hashValue = BuzHash.Hash(data, targetCopyCandidatePosition, BlockHash.BlockSize);
                    if (lookForTargetMatches)
                    {
                        // Adds the target blocks the match passed over, so later positions can
                        // copy from them.
                        targetBlockHash.Scan(nextEncodePosition);
                    }
                }
                else // Roll forward to try again with next position
                {
                    // Stop now if we've used up the whole buffer
                    if (targetCopyCandidatePosition >= lastValid)
                    {
                        break;
                    }
                    if (lookForTargetMatches)
                    {
                        // Adds a block only when the candidate position reaches the next block
                        // boundary.
                        targetBlockHash.ScanOne(targetCopyCandidatePosition, hashValue);
                    }
                    // Rolls the hash one byte forward, taking in the byte after the window and
                    // dropping the byte at its start.
                    hashValue = BuzHash.Update(
                        hashValue,
                        data[targetCopyCandidatePosition + BlockHash.BlockSize],
                        data[targetCopyCandidatePosition],
                        BlockHash.BlockSize);
                    ++targetCopyCandidatePosition;
                }
            } while (true);
        }

        // Encode trailing bytes as unmatched
        var unmatchedRemainderSize = size - nextEncodePosition;
        if (unmatchedRemainderSize > 0)
        {
            AddUnmatchedRemainder(data, nextEncodePosition, unmatchedRemainderSize, writer);
        }

        FinishEncoding(size, writer);
    }

    private static void FinishEncoding(int size, CodeTableWriter writer)
    {
        var encoded = writer.Output();
        // Output returns the encoded target length; a mismatch means the instructions do not cover
        // the input exactly.
        if (size != encoded)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }
    }

    private static void AddUnmatchedRemainder(byte[] data, int offset, int size, CodeTableWriter writer)
    {
        if (size <= 0)
        {
            return;
        }
        writer.Add(data, offset, size);
    }

    private int EncodeCopyBestMatch(
        uint hashValue,
        byte[] targetData,
        int targetCandidatePosition,
        int nextEncodePosition,
        int nextEncodeSize,
        BlockHash targetHash,
        bool lookForTargetMatches,
        CodeTableWriter writer)
    {
        bestMatch.Reset();
        // targetLeftOffset keeps backward extension within bytes not yet encoded, and the total
        // size keeps forward extension inside the buffer.
        blockHash.MatchBest(
            hashValue,
            targetData,
            targetCandidatePosition,
            targetCandidatePosition - nextEncodePosition,
            nextEncodePosition + nextEncodeSize,
            bestMatch);
        // The same Match is passed to both searches, so a target match replaces a source match
        // only when strictly longer.
        if (lookForTargetMatches)
        {
            targetHash.MatchBest(
                hashValue,
                targetData,
                targetCandidatePosition,
                targetCandidatePosition - nextEncodePosition,
                nextEncodePosition + nextEncodeSize,
                bestMatch);
        }
        if (bestMatch.Size < MinMatchSize)
        {
            return 0;
        }
        // Bytes between the last encoded position and the match start go out as literal data
        // first.
        if (bestMatch.TargetOffset > 0 && bestMatch.TargetOffset - nextEncodePosition > 0)
        {
            // Add unmatched bytes
            writer.Add(targetData, nextEncodePosition, bestMatch.TargetOffset - nextEncodePosition);
        }
        // Copy
        writer.Copy(bestMatch.SourceOffset, bestMatch.Size);
        // Encoding resumes at the end of the match.
        return bestMatch.TargetOffset + bestMatch.Size;
    }
}
