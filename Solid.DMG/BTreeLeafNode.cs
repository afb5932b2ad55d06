/*
 * Leaf node: a key/value node with type Leaf and height 1.
 */
using System;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BTreeLeafNode : BTreeIndexOrLeafNode
{
    #region Constructors

    public BTreeLeafNode(uint Size = 0, int KeySize = 0, int KeyLength = 0) : base(Size, KeySize, KeyLength)
    {
        Descriptor.Type = BTREE_NODE_TYPE.Leaf;
        Descriptor.Height = 1;
    }

    /// <summary>
    /// No KeyLength is passed, so it stays 0 and each key uses its own length even when the header
    /// has fixed-length keys.
    /// </summary>
    public BTreeLeafNode(BTreeHeaderNode HeaderNode) : this(HeaderNode.Size, HeaderNode.KeySize)
    {
    }
    #endregion
}
