/*
 * Indexes fixed 16-byte blocks of a buffer by hash so an encoder can find long byte runs shared
 * with that buffer. Reset prepares the tables for a buffer, Scan or ScanOne add blocks in
 * increasing order, and MatchBest looks up a hash. MatchBest checks each candidate block's bytes,
 * extends the match left and right, and keeps the longest in a caller's Match. Blocks with
 * colliding hashes form chains: hashTable holds a chain's first block and nextTable links each
 * block to the next. At a chain's head, lastTable holds the chain's tail so appends take constant
 * time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solid.Common;

namespace Solid.VCDiff;

[ExcludeFromCodeCoverage]
public class BlockHash
{
    /// <summary>
    /// Holds the longest match seen so far; SourceOffset and TargetOffset are -1 while Size is 0.
    /// </summary>
    public class Match
    {
        public int Size { get; private set; }
        public int SourceOffset { get; private set; }
        public int TargetOffset { get; private set; }

        public Match()
        {
            Reset();
        }

        public void Reset()
        {
            Size = 0;
            SourceOffset = -1;
            TargetOffset = -1;
        }

        /// <summary>
        /// Replaces the stored match only when size is strictly larger, so among equal lengths the
        /// first one found is kept.
        /// </summary>
        public void Max(int size, int sourceOffset, int targetOffset)
        {
            if (size <= Size)
            {
                return;
            }
            Size = size;
            SourceOffset = sourceOffset;
            TargetOffset = targetOffset;
        }
    }

    public const int BlockSize = 16;
    private const int MaxMatchCheck = 64;
    private const int MaxSkips = 16; // Must be smaller than MaxMatchCheck

    private byte[]? sourceData;
    private int sourceOffset;
    private int sourceSize;
    /// <summary>
    /// Number of the last block added, -1 when none; blocks are added strictly in order 0, 1, 2 and
    /// so on.
    /// </summary>
    private int lastBlockAdded;

    private readonly int[] hashTable;
    private readonly int[] nextTable;
    private readonly int[] lastTable;
    private int hashTableUsed;
    private int blockCount;

    /// <summary>
    /// Compares up to one block from each array; when either side has fewer than 16 bytes left,
    /// both must have the same shorter length to count as equal.
    /// </summary>
    private static bool CompareBlock(byte[] array1, int array1Offset, byte[] array2, int array2Offset)
    {
        var len1 = Math.Min(BlockSize, array1.Length - array1Offset);
        var len2 = Math.Min(BlockSize, array2.Length - array2Offset);
        if (len1 != len2)
        {
            return false;
        }
        for (var i = 0; i < len1; ++i)
        {
            if (array1[array1Offset + i] != array2[array2Offset + i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tables are sized once for the largest buffer and Reset uses only a prefix of them, so any
    /// buffer given to Reset must not be larger than maxSourceSize.
    /// </summary>
    public BlockHash(int maxSourceSize)
    {
        var hashTableSize = CalculateHashTableSize(maxSourceSize);
        var numBlocks = maxSourceSize / BlockSize;
        hashTable = new int[hashTableSize];
        nextTable = new int[numBlocks];
        lastTable = new int[numBlocks];
    }

    public BlockHash(byte[] data, int offset, int size) : this(size)
    {
        Reset(data, offset, size);
    }

    public void Reset(byte[] data, int offset, int size)
    {
        sourceData = data;
        sourceOffset = offset;
        sourceSize = size;

        lastBlockAdded = -1;

        // Only the prefixes needed for this size are cleared to -1, the empty marker.
        hashTableUsed = CalculateHashTableSize(sourceSize);
        blockCount = sourceSize / BlockSize;
        
        for (var i = 0; i < hashTableUsed; i++)
        {
            hashTable[i] = -1;
        }
        for (var i = 0; i < blockCount; i++)
        {
            nextTable[i] = -1;
            lastTable[i] = -1;
        }
    }

    private int GetHashTableIndex(uint hashValue)
    {
        // hashTableUsed is always a power of 2, so the following is the same as the modulus.
        return (int)(hashValue & (hashTableUsed - 1));
    }

    private static int CalculateHashTableSize(int size)
    {
        // Set hash table size to 1/4 source size
        var reqHashTableSize = ((size - 1) / (BlockSize / 4)) + 1;

        // Rounds up to a power of two so GetHashTableIndex can mask instead of dividing. Example:
        // size 1000 needs (999 / 4) + 1 = 250 buckets, rounded up to 256; size 0 yields 1.
        var hashTableSize = 1;
        while (hashTableSize < reqHashTableSize)
        {
            hashTableSize *= 2;
        }
        return hashTableSize;
    }

    private int NextAvailIndex => (((lastBlockAdded + 1) * BlockSize)); // Potential index outside of array.

    public void Add(uint hashValue)
    {
        var blockNumber = lastBlockAdded + 1;
        var count = blockCount;
        // A block number past the last whole block, or one already linked into a chain, is
        // rejected.
        if (blockNumber >= count || nextTable[blockNumber] != -1)
        {
            throw new IndexOutOfRangeException("BlockNumber");
        }
        if (blockNumber >= count || nextTable[blockNumber] != -1)
        {
            throw new InvalidOperationException(
                $"NextTable[{blockNumber}] = {nextTable[blockNumber]}");
        }

        var i = GetHashTableIndex(hashValue);
        var index = hashTable[i];
        // An empty bucket starts a new chain whose head is also its tail; otherwise the block is
        // linked after the tail recorded at the head, and the head's tail entry moves to it.
        if (index < 0)
        {
            hashTable[i] = blockNumber;
            lastTable[blockNumber] = blockNumber;
        }
        else
        {
            // There are previous blocks with the same hash
            var lastIndex = lastTable[index];
            if (nextTable[lastIndex] != -1)
            {
                throw new InvalidOperationException(
                    $"NextTable[{lastIndex}] = {nextTable[lastIndex]}");
            }
            nextTable[lastIndex] = blockNumber;
            lastTable[index] = blockNumber;
        }

        lastBlockAdded = blockNumber;
    }

    /// <summary>
    /// Lets a caller that slides a rolling hash one byte at a time reuse its hash: a block is added
    /// only when index is exactly the start of the next block.
    /// </summary>
    public void ScanOne(int index, uint hashValue)
    {
        // Only process block if it follows the last block added.
        if (index == NextAvailIndex)
        {
            Add(hashValue);
        }
    }

    public void Scan(int endIndex)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(endIndex, sourceSize);
        var idx = lastBlockAdded * BlockSize;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(endIndex, idx);

        // Stops so every added block has all 16 bytes inside the buffer. Example: sourceSize 40
        // and endIndex 40 give lastPos 25, adding blocks at 0 and 16 but not 32.
        var lastPos = Math.Min(endIndex, sourceSize - BlockSize + 1);
        for (var pos = NextAvailIndex; pos < lastPos; pos += BlockSize)
        {
            // Hashes at pos within sourceData itself, not shifted by sourceOffset.
            Add(BuzHash.Hash(sourceData!, pos, BlockSize));
        }
    }

    /// <summary>
    /// Walks the chain from blockNumber to the first block whose bytes really equal those at
    /// offset, giving up with -1 after more than MaxSkips mismatches; -1 also ends an empty chain.
    /// </summary>
    private int MatchSkipNoMatch(int blockNumber, byte[] data, int offset)
    {
        var skipped = 0;
        while (blockNumber >= 0 && !CompareBlock(data, offset, sourceData!, blockNumber * BlockSize))
        {
            if (++skipped > MaxSkips)
            {
                return-1;
            }
            blockNumber = nextTable[blockNumber];
        }

        return blockNumber;
    }

    private int MatchFirst(uint hashValue, byte[] data, int offset)
    {
        var i = GetHashTableIndex(hashValue);
        return MatchSkipNoMatch(hashTable[i], data, offset);
    }

    private int MatchNext(int blockNumber, byte[] data, int offset)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(blockNumber, blockCount);
        return MatchSkipNoMatch(nextTable[blockNumber], data, offset);
    }

    /// <summary>
    /// Counts equal bytes going backwards from just before each offset, stopping at either buffer's
    /// start or after maxBytes.
    /// </summary>
    private static int MatchBytesLeft(byte[] sourceData, int sourceOffset, byte[] targetData, int targetOffset,
        int maxBytes)
    {
        var count = 0;
        while (count < sourceOffset && count < targetOffset && count < maxBytes)
        {
            if (sourceData[sourceOffset - count - 1] != targetData[targetOffset - count - 1])
            {
                break;
            }
            ++count;
        }
        return count;
    }

    /// <summary>
    /// Counts equal bytes going forwards; maxBytes must keep both reads inside their arrays.
    /// </summary>
    private static int MatchBytesRight(byte[] sourceData, int sourceOffset, byte[] targetData, int targetOffset,
        int maxBytes)
    {
        var count = 0;
        while (count < maxBytes)
        {
            if (sourceData[sourceOffset + count] != targetData[targetOffset + count])
            {
                break;
            }
            ++count;
        }
        return count;
    }

    public void MatchBest(uint hashValue, byte[] targetData, int targetOffset, int targetLeftOffset, int targetSize,
        Match match)
    {
        var count = 0;
        var blockNum = MatchFirst(hashValue, targetData, targetOffset);
        // At most 63 candidate blocks are examined, because count is incremented before the test
        // against MaxMatchCheck.
        while (blockNum >= 0 && ++count < MaxMatchCheck)
        {
            var sourceBlockOffset = blockNum * BlockSize;
            var targetBlockOffset = targetOffset;
            var matchSize = BlockSize;
            // Left extension is bounded by targetLeftOffset, so the match never reaches back into
            // bytes the caller has already encoded.
            var subtract = MatchBytesLeft(sourceData!, sourceBlockOffset, targetData, targetBlockOffset,
                Math.Min(sourceBlockOffset, targetLeftOffset));
            var sourceBlockOffsetP = sourceBlockOffset + BlockSize;
            var targetBlockOffsetP = targetBlockOffset + BlockSize;
            sourceBlockOffset -= subtract;
            targetBlockOffset -= subtract;
            matchSize += subtract;
            matchSize += MatchBytesRight(sourceData!, sourceBlockOffsetP, targetData, targetBlockOffsetP,
                Math.Min(sourceSize - sourceBlockOffsetP, targetSize - targetBlockOffsetP));
            // Adding sourceOffset reports source positions in the caller's address space; a hash
            // reset with a nonzero offset reports them shifted by it.
            match.Max(matchSize, sourceBlockOffset + sourceOffset, targetBlockOffset);
            blockNum = MatchNext(blockNum, targetData, targetOffset);
        }
    }
}
