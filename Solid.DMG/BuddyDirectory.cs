/*
 * A named directory entry pointing at a block, stored as a one-byte name length, the UTF-8 name
 * and a big-endian block number.
 */
using System;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BuddyDirectory
{
    #region Fields

    public string Name;
    public UInt32 BlockID;
    #endregion

    #region Constructors

    public BuddyDirectory(string Name = "DSDB", UInt32 BlockID = 1)
    {
        this.Name = Name;
        this.BlockID = BlockID;
    }

    public BuddyDirectory(BinaryReader Reader)
    {
        Read(Reader);
    }
    #endregion

    #region Functions

    public void Read(BinaryReader Reader)
    {
        int NameLength = Reader.ReadByte();
        Name = Reader.ReadStringUTF8(NameLength);
        BlockID = Reader.ReadUInt32BE();
    }

    public void Write(BinaryWriter Writer)
    {
        // The prefix is Name.Length cast to byte, so it matches the UTF-8 bytes that follow only
        // for ASCII names of at most 255 characters.
        Writer.Write((byte)Name.Length);
        Writer.WriteStringUTF8(Name);
        Writer.WriteUInt32BE(BlockID);
    }
    #endregion
}
