/*
 * Base for every node kind. A node is a fixed-size block with a descriptor at the start, then
 * record bytes, then free space, then a table of 2-byte record offsets stored last-record-first.
 * Read takes the descriptor and uses the offset table to cut the block into raw records. Write
 * lays out the descriptor, the records, zero padding and the reversed table so that the table ends
 * exactly at Size. Position holds where the node began, all offsets are relative to it, and it is
 * set at the start of each read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Solid.Common.Extensions;

namespace Solid.DMG;

public abstract class BTreeNode
{
    #region Fields

    public BTREE_NODE_DESCRIPTOR Descriptor;

    public List<byte[]> Records;

    /// <summary>
    /// Size 0 at read time means the node runs to the end of the stream.
    /// </summary>
    public uint Size;

    /* Transient properties */

    internal uint Position;
    #endregion

    #region Constructors

    public BTreeNode(uint Size = 0)
    {
        this.Size = Size;
        Records = new List<byte[]>();
    }
    #endregion

    #region Properties

    public int HeaderSize => Marshal.SizeOf(Descriptor);
    /// <summary>
    /// The footer is the extra offset that marks where free space begins.
    /// </summary>
    public int FooterSize => Marshal.SizeOf(typeof(UInt16));

    /// <summary>
    /// Counts a 2-byte offset per record plus the footer, as WriteRecords emits. Size minus this
    /// total is the padding WriteRecords inserts.
    /// </summary>
    public uint BytesUsed
    {
        get
        {
            int Size = HeaderSize;

            for (int i = 0; i < Records.Count; i++)
            {
                Size += Records[i].Length;
                Size += Marshal.SizeOf(typeof(UInt16));
            }

            Size += FooterSize;
            return (uint)Size;
        }
    }

    public uint BytesFree
    {
        get
        {
            return Size - BytesUsed;
        }
    }
    #endregion

    #region Functions

    public void Read(BinaryReader Reader)
    {
        /* Record the position that we started to read this node */

        Position = (uint)Reader.BaseStream.Position;

        ReadDescriptor(Reader);
        ReadRecords(Reader);
    }

    public void ReadDescriptor(BinaryReader Reader)
    {
        Descriptor = Reader.ReadStruct<BTREE_NODE_DESCRIPTOR>(Common.Endianness.Big);
    }

    public void ReadRecords(BinaryReader Reader)
    {
        List<UInt16> Offsets = new List<UInt16>();

        if (Size == 0)
        {
            Size = (uint)Reader.BaseStream.Length - Position;
        }

        /* Node offsets are after all records, and reversed in order */

        for (int i = 0; i < Descriptor.RecordCount + 1; i++)
        {
            // Offset i sits at Position+Size-2(i+1). For a 512-byte node with two records, the
            // offsets are read from bytes 510, 508 and 506.
            Reader.Seek(Position + Size - ((i + 1) * 2), SeekOrigin.Begin);

            UInt16 Offset = Reader.ReadUInt16BE();
            Offsets.Add(Offset);
        }

        /* Now read the data, which is between the offsets */

        for (int i = 0; i < Descriptor.RecordCount; i++)
        {
            // Each record runs from its offset to the next one, so offsets 14, 40 and 60 give
            // records of 26 and 20 bytes.
            UInt16 Length = (UInt16)(Offsets[i + 1] - Offsets[i]);

            /* Offsets are relative from the node position */
            Reader.Seek(Position + Offsets[i], SeekOrigin.Begin);

            byte[] Record = Reader.ReadBytes(Length);
            Records.Add(Record);
        }

        /* Again just to be sure we move past our node onto the next */

        Reader.Seek(Position + Size, SeekOrigin.Begin);
    }

    public void Write(BinaryWriter Writer)
    {
        Position = (uint)Writer.BaseStream.Position;

        /* Write node descriptor */

        WriteDescriptor(Writer);
    
        /* Write our node records and its descriptor offsets */
    
        WriteRecords(Writer);
    }

    public void WriteDescriptor(BinaryWriter Writer)
    {
        Descriptor.RecordCount = (UInt16)Records.Count;
        Descriptor.Reserved = 0;

        Writer.WriteStruct(Descriptor, Common.Endianness.Big);
    }

    public void WriteRecords(BinaryWriter Writer)
    {
        List<UInt16> Offsets = new List<UInt16>();
        UInt16 Offset = 0;

        /* Write our records and get offsets for them */

        for (int i = 0; i < Records.Count; i++)
        {
            Offset = (ushort)(Writer.BaseStream.Position - Position);
            Offsets.Add(Offset);

            Writer.Write(Records[i]);
        }

        /* Finally write the last offset */

        Offset = (ushort)(Writer.BaseStream.Position - Position);
        Offsets.Add(Offset);

        /* Write padding */

        Writer.WritePadding(this.BytesFree);

        /* Write offsets in reversed order */

        for (int i = Offsets.Count - 1; i >= 0; i--)
        {
            // Reversed order puts record 0's offset in the node's last two bytes, where
            // ReadRecords looks first.
            Writer.WriteUInt16BE(Offsets[i]);
        }
    }

    public int GetRecordSize(int RecordLength)
    {
        // Reserves 4 bytes of overhead per record on top of its length.
        return Marshal.SizeOf(typeof(UInt32)) + RecordLength;
    }

    public bool CanContainRecord(int RecordLength)
    {
        return ((BytesFree >= GetRecordSize(RecordLength)) ? true : false);
    }
    #endregion

    #region Static Functions

    public static BTREE_NODE_TYPE PeekType(BinaryReader Reader)
    {
        BTREE_NODE_DESCRIPTOR Descriptor = Reader.ReadStruct<BTREE_NODE_DESCRIPTOR>(Common.Endianness.Big);
        // Seeks back by the descriptor's size, so the reader ends where it started.
        Reader.Seek(-Marshal.SizeOf(Descriptor), SeekOrigin.Current);

        return Descriptor.Type;
    }
    #endregion
}
