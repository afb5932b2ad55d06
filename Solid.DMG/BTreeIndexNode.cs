/*
 * Index node: a key/value node with type Index and height 2, taking its size, key size and key
 * length from the header node when built from it.
 */
using System;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BTreeIndexNode : BTreeIndexOrLeafNode
{
    #region Constructors

    public BTreeIndexNode(uint Size = 0, int KeySize = 0, int KeyLength = 0) : base(Size, KeySize, KeyLength)
    {
        Descriptor.Type = BTREE_NODE_TYPE.Index;
        Descriptor.Height = 2;
    }

    public BTreeIndexNode(BTreeHeaderNode HeaderNode) : this(HeaderNode.Size, HeaderNode.KeySize, HeaderNode.KeyLength)
    {
    }
    #endregion
}
