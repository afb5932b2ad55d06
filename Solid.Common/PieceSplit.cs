/*
 * Cuts concatenated file data into pieces while recording padding in the MetaFile, as ranges in
 * Meta.Padding or as per-file counts. Data goes in through Process and Final. A piece ends when
 * its padded size reaches PieceLength, when a PieceBreak file or the MaxFilesPerPiece limit closes
 * it, or, in range mode only, at a Rollsum boundary. Pad bytes are counted but never written, so
 * OnPiece gets only the data bytes.
 */
using System;
using System.Runtime.CompilerServices;

namespace Solid.Common
{
  public class PieceSplit : PieceScanBase
  {
    MetaFile Meta;
    Rollsum Roll;
    byte[] PieceBuffer;

    /// <summary>
    /// These offsets count the whole stream without and with padding. The CurrentPiece pair does
    /// the same within the current piece, and the unpadded one is also the number of bytes in
    /// PieceBuffer.
    /// </summary>
    long UnpaddedOffset;
    long PaddedOffset;
    long CurrentFileOffset;
    int CurrentPieceUnpaddedOffset;
    int CurrentPiecePaddedOffset;
    int CurrentPieceFileIndex;
    int PieceIndex;
    int MaxPieceSize;
    int MinRollSize;
    int FileIndex;
    bool BoundaryFound;

    long CurrentFileBoundaryOffset;

    public PieceSplit(MetaFile Meta)
    {
      this.Meta = Meta;
      this.MaxPieceSize = Meta.PieceLength;
      this.MinRollSize = Meta.PieceLength * 3 / 4;
      this.PieceBuffer = new byte[MaxPieceSize];

      UnpaddedOffset = 0;
      var File = ProcessFileBoundary(null);
      CurrentFileBoundaryOffset = File.UnpaddedOffset + System.Math.Max(File.Length - 1, 0);
      // The second argument shrinks with the gap between MinRollSize and PieceLength. PieceLength
      // 1,000,000 gives MinRollSize 750,000, and log2(125,000) ≈ 16.9 floors to 16, minus 1 gives
      // 15; it never goes below 1.
      Roll = new Rollsum(4095, Math.Max(((int)(Math.Log(((MaxPieceSize - MinRollSize) / 2)) / Math.Log(2))) - 1, 1));
    }

    private void ProcessPiece()
    {
      if (CurrentPiecePaddedOffset < MaxPieceSize)
      {
        int PaddingRemaining = MaxPieceSize - CurrentPiecePaddedOffset;
        ProcessPadding(PaddingRemaining, MaxPieceSize);
      }

      OnPiece?.Invoke(PieceIndex, PieceBuffer, CurrentPieceUnpaddedOffset);
      CurrentPiecePaddedOffset = 0;
      CurrentPieceUnpaddedOffset = 0;
      CurrentPieceFileIndex = 0;
      PieceIndex++;
      BoundaryFound = false;
      Roll.Reset();
    }

    private void AddPadding(long Offset, int Length)
    {
      if (Length <= 0)
        return;

      if (Meta.Padding != null)
        Meta.Padding.Add(new MetaFile.PaddingContainer(Offset, Length));
      else
      {
        // In per-file mode, the pad is credited to the current file, clamped to the last file once
        // the stream has passed it.
        var File = Meta.Files[Math.Min(FileIndex, Meta.Files.Count - 1)];
        File.Padding = (File.Padding ?? 0) + Length;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ProcessByte(byte Incoming)
    {
      // A piece that starts mid-file first records padding up to the file's next 4096 boundary; at
      // file offset 5000, 5000 % 4096 = 904, giving 3192 pad bytes.
      if (CurrentPieceUnpaddedOffset == 0 && CurrentFileOffset % 4096 != 0)
        ProcessPadding((int)(4096 - CurrentFileOffset % 4096), 4096);

      PieceBuffer[CurrentPieceUnpaddedOffset++] = Incoming;
      PaddedOffset++;
      CurrentFileOffset++;
      CurrentPiecePaddedOffset++;

      if (UnpaddedOffset == CurrentFileBoundaryOffset)
      {
        UnpaddedOffset++;
        var File = ProcessFileBoundary(Meta.Files[FileIndex]);
        CurrentFileBoundaryOffset = File.UnpaddedOffset + System.Math.Max(File.Length - 1, 0);
      }
      else
      {
        UnpaddedOffset++;
      }

      if (CurrentPiecePaddedOffset >= MaxPieceSize)
        BoundaryFound = true;

      // A content-defined boundary needs at least MinRollSize data bytes in the piece and a hash
      // with every BitMask bit set.
      if (!BoundaryFound && Meta.Padding != null)
      {
        var Hash = Roll.Roll(Incoming);
        if (CurrentPieceUnpaddedOffset >= MinRollSize && (Hash & Roll.BitMask) == Roll.BitMask)
          BoundaryFound = true;
      }
    }

    void ProcessPadding(int Padding, int MaxValue)
    {
      if (Padding > 0 && Padding < MaxValue)
      {
        AddPadding(PaddedOffset, Padding);
        PaddedOffset += Padding;
        CurrentPiecePaddedOffset += Padding;
      }
    }

    MetaFile.FileContainer ProcessFileBoundary(MetaFile.FileContainer CurrentFile)
    {
      do
      {
        if (Meta.MaxFilesPerPiece > 0 && CurrentPieceFileIndex >= Meta.MaxFilesPerPiece)
        {
          BoundaryFound = true;
        }
        else
        {
          if (CurrentFile != null && (CurrentFile.Attributes & AttributeFlag.PieceBreak) == AttributeFlag.PieceBreak)
          {
            BoundaryFound = true;
          }
          else if (CurrentFile != null && CurrentFile.Length > 0 && (CurrentFile.Attributes & AttributeFlag.SymLink) != AttributeFlag.SymLink)
          {
            // Pads a closed file that is non-empty and not a symlink out to a multiple of 4096. A
            // Length of 5000 leaves 904, giving 3192 pad bytes; a Length of 8192 gives 4096, which
            // ProcessPadding ignores.
            ProcessPadding((int)(4096 - CurrentFile.Length % 4096), 4096);
          }
        }

        if (CurrentFile != null)
        {
          FileIndex++;
          CurrentPieceFileIndex++;
          CurrentFileOffset = 0;
        }

        if (FileIndex >= Meta.Files.Count)
          break;

        CurrentFile = Meta.Files[FileIndex];
      }
      while (CurrentFile.Length == 0);

      return CurrentFile;
    }

    public override void Process(byte[] Buffer, int BufferUsed)
    {
      int i;

      for (i = 0; i < BufferUsed;)
      {
        // A flagged boundary is emitted only before the next byte is consumed, so a piece that
        // ends on a buffer's last byte waits for the next Process call or for Final.
        if (BoundaryFound)
        {
          ProcessPiece();
          continue;
        }

        ProcessByte(Buffer[i++]);
      }
    }

    public override void Final()
    {
      if (CurrentPieceUnpaddedOffset > 0)
        ProcessPiece();
    }
  }
}
