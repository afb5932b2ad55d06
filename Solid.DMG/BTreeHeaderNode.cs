/*
 * Header node of the B-tree, whose three records are the header record with tree-wide counts and
 * settings, a 128-byte user data area, and the node allocation bitmap. Read parses the header
 * record first, so the node size is known before the offset table at the node's end is located.
 * Write rebuilds the three records from the fields and passes them to the shared node writer.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BTreeHeaderNode : BTreeNode
{
    #region Internals

    internal BTREE_HEADER_RECORD Header;

    #endregion

    #region Fields

    public byte[] UserData;
    public BitArray Map;

    #endregion

    #region Constructors

    public BTreeHeaderNode() : base()
    {
        Descriptor.Type = BTREE_NODE_TYPE.Header;
        Descriptor.Height = 0;

        Header.Type = BTREE_TYPE.ControlFile;
        Header.ClumpSize = HFSPLUS_CONSTANTS.BTREE_CLUMP_SIZE;
        Header.Attributes = BTREE_ATTRIBUTES_TYPE.BigKeys | BTREE_ATTRIBUTES_TYPE.VariableIndexKeys;
        Header.KeyCompare = BTREE_COMPARE_TYPE.CaseFoldingCaseInsensitive;
        Header.Reserved3 = new uint[16];

        UserData = new byte[128];
    }
    #endregion

    #region Properties

    /// <summary>
    /// The map takes whatever the node leaves after the descriptor, the header record, the user
    /// data and 8 bytes of offsets (four 2-byte offsets for three records plus free space). That
    /// way the written node fills Size exactly.
    /// </summary>
    public int MapSize => (int)Size - (Marshal.SizeOf(Header) + Marshal.SizeOf(Descriptor) + UserData.Length + (Marshal.SizeOf(typeof(Int32)) * 2));

    public uint UsedNodes => Header.TotalNodes - Header.FreeNodes;

    public int KeySize
    {
        get
        {
            // Without BigKeys, each key's length prefix is one byte; with it, two.
            if ((Header.Attributes & BTREE_ATTRIBUTES_TYPE.BigKeys) == 0)
            {
                return Marshal.SizeOf(typeof(byte));
            }

            return Marshal.SizeOf(typeof(UInt16));
        }
    }

    public int KeyLength
    {
        get
        {
            int KeyLength = 0;
            // A result of 0 means variable-length keys, where each record's own prefix decides the
            // length. With fixed keys, every key uses MaxKeyLength.
            if ((Header.Attributes & BTREE_ATTRIBUTES_TYPE.VariableIndexKeys) == 0)
            {
                KeyLength = Header.MaxKeyLength;
            }

            return KeyLength;
        }
    }
    #endregion

    #region Functions

    public void Read(BinaryReader Reader)
    {
        Position = (uint)Reader.BaseStream.Position;

        ReadDescriptor(Reader);
        Header = Reader.ReadStruct<BTREE_HEADER_RECORD>(Common.Endianness.Big);

        // ReadRecords finds the offset table from Size, so Size must come from the header record
        // before it runs.
        Size = Header.NodeSize;
        ReadRecords(Reader);

        UserData = Records[1];
        // Each map byte has its bits reversed because BitArray puts a byte's lowest bit at the
        // lowest index. Write reverses them back with ToReverseBytes.
        Map = new BitArray(Records[2].Select(B => B.ReverseBits()).ToArray());
    }

    public void Write(BinaryWriter Writer)
    {
        Position = (uint)Writer.BaseStream.Position;

        /* Record #0 */

        byte[] Record0 = Writer.WriteProxy((HeaderWriter) =>
        {
            Header.NodeSize = (ushort)Size;
            HeaderWriter.WriteStruct(Header, Common.Endianness.Big);
        });

        /* Record #1 */

        byte[] Record1 = UserData;

        /* Record #2 */

        byte[] Record2 = Map.ToReverseBytes();

        // Rebuilding the list keeps RecordCount at three when WriteDescriptor copies the count.
        Records.Clear();
        Records.Add(Record0);
        Records.Add(Record1);
        Records.Add(Record2);

        WriteDescriptor(Writer);
        WriteRecords(Writer);
    }
    #endregion
}
