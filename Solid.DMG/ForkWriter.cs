/*
 * Writes one fork into the volume stream block by block and records where its bytes land. It
 * shares a BitArray allocation map with the caller: every block it writes is marked in the map,
 * and new blocks come from the first clear bit, so forks written in turn with the same map don't
 * reuse each other's blocks. A descriptor grows in place when the next block is adjacent to it;
 * otherwise a new descriptor is started. Data then packages the first extent record and the
 * logical size.
 */
using Solid.Common.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Solid.DMG
{
  public class ForkWriter : Stream
  {
    private readonly List<HFSPLUS_EXTENT_RECORD> Extents;
    private readonly Stream BaseStream;
    private readonly BitArray Map;

    private readonly uint StartBlock;
    private readonly uint ClumpSize;
    private ulong LogicalSize;
    public uint BlockSize;

    public ForkWriter() : base()
    {
      Extents = new List<HFSPLUS_EXTENT_RECORD>();
      Extents.Add(new HFSPLUS_EXTENT_RECORD()
      {
        Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8],
      });
    }

    /// <summary>
    /// Starts at the block that holds the base stream's current position; for example, position
    /// 8192 with 4096-byte blocks gives block 2.
    /// </summary>
    public ForkWriter(Stream BaseStream, BitArray Map, uint BlockSize, uint ClumpSize) : this(BaseStream, Map, BlockSize, (uint)(BaseStream.Position / BlockSize), ClumpSize)
    {
    }

    public ForkWriter(Stream BaseStream, BitArray Map, uint BlockSize, uint StartBlock, uint ClumpSize) : this()
    {
      this.BaseStream = BaseStream;
      this.Map = Map;
      this.BlockSize = BlockSize;
      this.ClumpSize = ClumpSize;
      this.StartBlock = StartBlock;
    }

    public override bool CanRead
    {
      get
      {
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return true;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override long Length
    {
      get
      {
        return (long)LogicalSize;
      }
    }

    public override long Position { get; set; }

    /// <summary>
    /// Only the first extent record is reported, and TotalBlocks comes from the block count of its
    /// first descriptor.
    /// </summary>
    public HFSPLUS_FORK_DATA Data
    {
      get
      {
        return new HFSPLUS_FORK_DATA()
        {
          Extents = Extents[0],
          LogicalSize = LogicalSize,
          TotalBlocks = Extents[0].Descriptors[0].BlockCount,
          ClumpSize = ClumpSize,
        };
      }
    }

    public override void SetLength(long Value)
    {
      LogicalSize = (ulong)Value;
    }

    /// <summary>
    /// Returns a reference into the newest record: the first slot whose StartBlock is non-zero, or
    /// slot 0 when there is none. A StartBlock of 0 marks a slot as empty.
    /// </summary>
    private ref HFSPLUS_EXTENT_DESCRIPTOR GetLastDescriptor()
    {
      var Item = Extents[Extents.Count - 1];

      for (var I = 0; I < Item.Descriptors.Length; I++)
      {
        if (Item.Descriptors[I].StartBlock != 0)
        {
          return ref Item.Descriptors[I];
        }
      }

      return ref Item.Descriptors[0];
    }

    /// <summary>
    /// Returns a reference to the first slot with StartBlock 0 in the newest record. When all eight
    /// slots are used, it appends a new eight-slot record and returns that record's first slot. The
    /// ref points into the Descriptors array, so assignments made through it reach the stored
    /// record.
    /// </summary>
    private ref HFSPLUS_EXTENT_DESCRIPTOR GetFirstEmptyDescriptor()
    {
      var Item = Extents[Extents.Count - 1];

      for (var I = 0; I < Item.Descriptors.Length; I++)
      {
        if (Item.Descriptors[I].StartBlock == 0)
        {
          return ref Item.Descriptors[I];
        }
      }

      var ExtentRecord = new HFSPLUS_EXTENT_RECORD()
      {
        Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8],
      };
      Extents.Add(ExtentRecord);
      return ref ExtentRecord.Descriptors[0];
    }

    public override int Read(byte[] Buffer, int Offset, int Count)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] Buffer, int Offset, int Count)
    {
      long StartBlock = this.StartBlock;
      var StreamLength = Count;
      var StreamOffset = 0;
      // A non-zero remainder means the last written block is only partly filled, and this write
      // continues inside that block.
      var BlockOffset = (int)(LogicalSize % BlockSize);

      // With BlockSize 4096, LogicalSize 5000 and a descriptor {StartBlock 10, BlockCount 2},
      // BlockOffset is 904 and StartBlock becomes 12 - 1 = 11. The first chunk, at most 3192
      // bytes, goes to 11*4096+904 without changing the descriptor.
      ref var CurrentDescriptor = ref GetLastDescriptor();
      if (CurrentDescriptor.BlockCount > 0)
      {
        StartBlock = CurrentDescriptor.StartBlock + CurrentDescriptor.BlockCount;
        if (BlockOffset > 0)
          StartBlock -= 1;
      }

      if (StartBlock != -1 && Map.Length < StartBlock + 1)
      {
        Map.Length = (int)(StartBlock + 1);
      }

      while (StreamLength > 0)
      {
        var Length = Math.Min(StreamLength, Math.Min((int)BlockSize - BlockOffset, (int)BlockSize));

        if (BlockOffset == 0)
        {
          // find next empty map index
          if (StartBlock == -1 || Map.Length < StartBlock && Map.Get((int)StartBlock))
          {
            // A -1 from the search means no clear bit was found, and the next check then appends a
            // block at the end of the map.
            StartBlock = Map.GetFirstZero((int)StartBlock);
          }

          // if we didn't find an empty one we will create a new entry
          if (StartBlock == -1)
          {
            StartBlock = Map.Length;
          }

          // had to grow, to support the extra free blocks
          if (Map.Length < StartBlock + 1)
          {
            Map.Length = (int)(StartBlock + 1);
          }

          // enumerate descriptors to see if we cannot simply increment the descriptor
          if (CurrentDescriptor.StartBlock + CurrentDescriptor.BlockCount == StartBlock)
          {
            CurrentDescriptor.BlockCount += 1;
          }
          else
          {
            // enumerate through all the slots to find the one that is empty, to make it the descriptor we are currently working on
            ref var Descriptor = ref GetFirstEmptyDescriptor();
            Descriptor.StartBlock = (uint)StartBlock;
            Descriptor.BlockCount = 1;
            CurrentDescriptor = ref Descriptor;
          }
        }

        BaseStream.Seek((StartBlock * BlockSize) + BlockOffset, SeekOrigin.Begin);
        BaseStream.Write(Buffer, Offset + StreamOffset, Length);
        
        // Marking the block after each chunk stops later searches, in this writer and in any other
        // writer sharing the map, from handing it out again.
        Map[(int)StartBlock] = true;
        LogicalSize += (ulong)Length;
        Position += Length;

        StreamLength -= Length;
        StreamOffset += Length;
        BlockOffset = 0;
        StartBlock++;
      }
    }

    public override void Flush()
    {
      BaseStream.Flush();
    }

    public override long Seek(long Offset, SeekOrigin Origin)
    {
      throw new NotSupportedException();
    }

    public void Align()
    {
      // Math.Max keeps the size argument at least 1, so an empty fork still goes through both
      // WriteAlign calls: first against the block size, then against the clump size.
      BaseStream.WriteAlign(Math.Max(1, (uint)LogicalSize), BlockSize);
      BaseStream.WriteAlign(Math.Max(1, (uint)LogicalSize), ClumpSize);
      BaseStream.Flush();
    }
  }
}
