/*
 * One entry of the block table, packing a block's offset and size into a single 32-bit word.
 */
using System;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BuddyBlock
{
    #region Fields

    public uint Offset;
    public uint Size;
    #endregion

    #region Constructors

    public BuddyBlock(uint Offset, uint Size)
    {
        this.Offset = Offset;
        this.Size = Size;
    }

    public BuddyBlock(BinaryReader Reader)
    {
        Read(Reader);
    }
    #endregion

    #region Functions

    public void Read(BinaryReader Reader)
    {
        uint OffsetSize = Reader.ReadUInt32BE();
        // The low 5 bits hold log2 of the size and the rest hold the offset: 0x0000080B reads as
        // size 2^11 = 0x800 at offset 0x800.
        Size = (uint)Math.Pow(2,OffsetSize & 0x1F);

        OffsetSize = OffsetSize & 0xFFFFFFE0;
        Offset = OffsetSize;
    }

    public void Write(BinaryWriter Writer)
    {
        uint OffsetSize = 0;
        // The size is turned back into its exponent, so only power-of-two sizes round-trip.
        OffsetSize = (uint)(Math.Log(Size) / Math.Log(2));

        OffsetSize |= (Offset & 0xFFFFFFE0);
        Writer.WriteUInt32BE(OffsetSize);
    }
    #endregion
}
