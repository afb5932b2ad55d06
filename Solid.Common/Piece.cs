/*
 * Gzips a piece, or removes or restores in place the pad bytes that MetaFile.IndexPadRanges
 * reports for a piece index. Deflate and Inflate undo each other for the same index.
 */
using System;

namespace Solid.Common
{
  public class Piece
  {
    public static byte[] GZip(int CompressionLevel2, byte[] Piece, int BufferUsed)
    {
      using (var CompressedStream = new System.IO.MemoryStream(BufferUsed + 8 * 1024))
      {
        // The GZipStream is disposed before ToArray so that its final block and footer are in the
        // memory stream.
        using (var GZipStream = new System.IO.Compression.GZipStream(CompressedStream, System.IO.Compression.CompressionLevel.Optimal))
          GZipStream.Write(Piece, 0, BufferUsed);

        return CompressedStream.ToArray();
      }
    }

    public static int Deflate(MetaFile Meta, int Index, byte[] Piece, int BufferUsed)
    {
      long IndexOffset = (long)Index * Meta.PieceLength;
      var PadRanges = Meta.IndexPadRanges(Index);

      int PadDeleted = 0;
      foreach (var Range in PadRanges)
      {
        int PieceOffset = (int)(Range.Item1 - IndexOffset);
        int PadLength = Range.Item2;

        // Shifts everything after the pad left over it, with PadDeleted moving the pad's padded
        // position into the already shortened buffer. For piece 0 of 4096 with pad (4000, 96) and
        // BufferUsed 4096, this copies zero bytes and returns 4000.
        System.Buffer.BlockCopy(Piece, PieceOffset - PadDeleted + PadLength, Piece, PieceOffset - PadDeleted, BufferUsed - (PieceOffset - PadDeleted) - PadLength);
        PadDeleted += PadLength;
      }

      return BufferUsed - PadDeleted;
    }

    public static int Inflate(MetaFile Meta, int Index, byte[] Piece, int BufferUsed)
    {
      long IndexOffset = (long)Index * Meta.PieceLength;

      if (Piece.Length < Meta.PieceLength)
        throw new ArgumentOutOfRangeException("Piece buffer too small");

      foreach (var Range in Meta.IndexPadRanges(Index))
      {
        int PieceOffset = (int)(Range.Item1 - IndexOffset);
        int PadLength = Range.Item2;

        // Range offsets are already in padded coordinates, so each pad is opened in turn: later
        // bytes move right by the pad length, and the gap is zeroed.
        System.Buffer.BlockCopy(Piece, PieceOffset, Piece, PieceOffset + PadLength, Meta.PieceLength - PieceOffset - PadLength);
        Array.Clear(Piece, PieceOffset, PadLength);
      }

      return Meta.PieceLength;
    }
  }
}
