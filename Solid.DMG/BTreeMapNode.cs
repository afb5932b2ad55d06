/*
 * Map node that holds a bitmap as its only record. Unlike the header node's map, its bytes go into
 * and out of BitArray without bit reversal.
 */
using System;
using System.Collections;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BTreeMapNode : BTreeNode
{
    #region Fields

    public BitArray Map;
    #endregion

    #region Constructors
    public BTreeMapNode(uint Size = 0) : base(Size)
    {
        Descriptor.Type = BTREE_NODE_TYPE.Map;
        Descriptor.Height = 0;
    }

    public BTreeMapNode(BTreeHeaderNode HeaderNode) : this(HeaderNode.Size)
    {
    }
    #endregion

    #region Functions

    public new void Read(BinaryReader Reader)
    {
        base.Read(Reader);
        Map = new BitArray(Records[0]);
    }

    /// <summary>
    /// Map must be assigned before Write, since the record is rebuilt from it.
    /// </summary>
    public new void Write(BinaryWriter Writer)
    {
        Records.Clear();
        Records.Add(Map.ToBytes());

        base.Write(Writer);
    }
    #endregion
}
