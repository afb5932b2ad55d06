/*
 * Presents one HFS+ fork as a read-only, seekable stream over the volume stream. The constructor
 * takes the fork's logical size and its extent record. Each Read maps the logical Position to a
 * physical offset by walking those extents, reads the contiguous run that fits, and repeats until
 * the request is met or the fork or the mapped extents run out. Position is a plain property, so
 * Seek only moves it and never touches the base stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Solid.DMG
{
  public class ForkReader : Stream
  {
    /// <summary>
    /// Extent records are searched in list order, and the constructor adds only the record that
    /// comes with the fork data.
    /// </summary>
    private List<HFSPLUS_EXTENT_RECORD> Extents;
    private Stream BaseStream;
    private long LogicalSize;
    public uint BlockSize;
    private HFSPLUS_EXTENT_DESCRIPTOR? CurrentDescriptor = null;

    public ForkReader() : base()
    {
      Extents = new List<HFSPLUS_EXTENT_RECORD>();
    }

    public ForkReader(Stream BaseStream, uint BlockSize, HFSPLUS_FORK_DATA ForkData) : this()
    {
      this.BaseStream = BaseStream;
      this.BlockSize = BlockSize;
      this.SetLength((long)ForkData.LogicalSize);
      Extents.Add(ForkData.Extents);
    }

    public override bool CanRead
    {
      get
      {
        return true;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return false;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return true;
      }
    }

    public override long Length
    {
      get
      {
        return LogicalSize;
      }
    }

    public override long Position { get; set; }

    public override void SetLength(long Value)
    {
      LogicalSize = Value;
    }

    public override int Read(byte[] Buffer, int Offset, int Count)
    {
      var TotalRead = 0;
      int Read;
      long DesiredByteCount = 0;
      long BlockPosition = 0;
      long ExtentOffset = 0;

      // Each pass rescans the extents from the start. With BlockSize 4096 and descriptors
      // {StartBlock 10, BlockCount 2} then {50, 1}, Position 9000 skips the first because 0+8192
      // is not past 9000. It matches the second at BlockPosition 8192, which gives ExtentOffset
      // 808 and at most 3288 bytes, read from physical offset 50*4096+808 = 205608.
      while (Count > 0 && Length - Position > 0)
      {
        CurrentDescriptor = null;
        BlockPosition = 0;
        // find the descriptor that starts at the current position
        foreach (var Item in Extents)
        {
          foreach (var Descriptor in Item.Descriptors)
          {
            if (BlockPosition + ((long)Descriptor.BlockCount * BlockSize) > Position)
            {
              CurrentDescriptor = Descriptor;
              break;
            }
            BlockPosition += (long)Descriptor.BlockCount * BlockSize;
          }

          if (CurrentDescriptor.HasValue) break;
        }

        // stop if we cannot find a descriptor for this position
        if (!CurrentDescriptor.HasValue) return TotalRead;

        // calculate the amount of bytes we should read from the stream
        ExtentOffset = Position - BlockPosition;
        // Limits the read to the request and to the rest of this extent, then to the logical size,
        // so slack at the end of the last block is never returned.
        DesiredByteCount = Math.Min(Count, ((long)CurrentDescriptor.Value.BlockCount * BlockSize) - ExtentOffset);
        DesiredByteCount = Math.Min(DesiredByteCount, Length - Position);

        // seek to the stream location and read
        BaseStream.Seek(((long)CurrentDescriptor.Value.StartBlock * BlockSize) + ExtentOffset, SeekOrigin.Begin);
        Read = BaseStream.Read(Buffer, Offset, (int)DesiredByteCount);

        // update position etc
        Offset += Read;
        Count -= Read;
        TotalRead += Read;
        Position += Read;
      }

      return TotalRead;
    }

    public override void Write(byte[] Buffer, int Offset, int Count)
    {
      throw new NotSupportedException();
    }

    public override void Flush()
    {
      throw new NotSupportedException();
    }

    public override long Seek(long Offset, SeekOrigin Origin)
    {
      switch (Origin)
      {
        case SeekOrigin.Begin:
          Position = Offset;
          return Position;

        case SeekOrigin.Current:
          Position = Position + Offset;
          return Position;

        case SeekOrigin.End:
        default:
          Position = Length + Offset;
          return Position;
      }
    }
  }
}
