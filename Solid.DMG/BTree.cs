/*
 * Models a B-tree as one header node plus an ordered list of index, leaf and map nodes, and
 * converts it to and from a stream. Read checks that the stream starts with a header node and then
 * uses the header's total node count to read each later node by its peeked type. Write first
 * derives tree-wide header fields from the node list: depth, root, leaf chain, node totals and the
 * in-use map. It then writes the header followed by each node. Nodes store the size and key
 * settings the header has when they are created, so NodeSize and Attributes should be set first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG;

public class BTree
{
    #region Internals

    private BTreeHeaderNode HeaderNode;

    #endregion

    #region Fields

    public List<BTreeNode> Nodes = null;

    #endregion

    #region Constructors

    public BTree()
    {
        HeaderNode = new BTreeHeaderNode();
        Nodes = new List<BTreeNode>();
    }

    public BTree(uint NodeSize) : this()
    {
        this.NodeSize = NodeSize;
    }

    #endregion

    #region Properties

    /// <summary>
    /// NodeSize is stored as the header node's Size, which also fixes the header's map size. It
    /// must be nonzero before Write, which divides by it.
    /// </summary>
    public uint NodeSize
    {
        get => HeaderNode.Size;
        set => HeaderNode.Size = value;
    }

    public ushort MaxKeyLength
    {
        get => HeaderNode.Header.MaxKeyLength;
        set => HeaderNode.Header.MaxKeyLength = value;
    }

    public uint UsedNodes => (uint)Nodes.Count + 1;

    public BTREE_COMPARE_TYPE KeyCompare
    {
        set => HeaderNode.Header.KeyCompare = value;
    }

    public BTREE_ATTRIBUTES_TYPE Attributes
    {
        set => HeaderNode.Header.Attributes = value;
    }
    #endregion

    #region Functions

    public void ReadHeader(BinaryReader Reader)
    {
        long HeaderReaderStart = Reader.BaseStream.Position;

        if (BTreeNode.PeekType(Reader) != BTREE_NODE_TYPE.Header)
        {
            throw new InvalidDataException("First node is not a header node");
        }

        HeaderNode.Read(Reader);
        Reader.Seek(HeaderReaderStart + HeaderNode.Size, SeekOrigin.Begin);
    }

    public void Read(BinaryReader Reader)
    {
        /* Always assume that the tree will check for a header node */

        ReadHeader(Reader);

        /* Start reading node records */

        for (int i = 1; i < HeaderNode.Header.TotalNodes; i++)
        {
            // Node 0 is the header, so nodes 1 to TotalNodes-1 are visited. Each node's Read
            // leaves the reader at that node's end, so the next peek sees the next descriptor.
            // Other node types add nothing to Nodes.
            BTREE_NODE_TYPE Type = BTreeNode.PeekType(Reader);

            if (Type == BTREE_NODE_TYPE.Index || Type == BTREE_NODE_TYPE.Leaf)
            {
                if (Type == BTREE_NODE_TYPE.Index)
                {
                    BTreeIndexNode IndexNode = new BTreeIndexNode(HeaderNode);

                    IndexNode.Read(Reader);
                    Nodes.Add(IndexNode);
                }
                else
                {
                    BTreeLeafNode LeafNode = new BTreeLeafNode(HeaderNode);

                    LeafNode.Read(Reader);
                    Nodes.Add(LeafNode);
                }
            }
            else if (Type == BTREE_NODE_TYPE.Map)
            {
                BTreeMapNode MapNode = new BTreeMapNode(HeaderNode);

                MapNode.Read(Reader);
                Nodes.Add(MapNode);
            }
        }
    }

    public void Write(BinaryWriter Writer)
    {
        long HeaderWriterStart = Writer.BaseStream.Position;

        uint LeafRecordCount = 0;
        uint LeafNodeCount = 0;
        uint NodeIndex = 0;
        uint RecordCount = 0;
        uint RootNodeID = 0;
        uint Depth = 0;

        /* Get some info such as the record count, leaf node count, root node id, and the tree depth. Lastly set the neighbors for the leaf nodes */

        BTreeLeafNode PreviousLeafNode = null;

        // NodeIndex numbers nodes from 1 in list order, because the header is node 0.
        foreach (BTreeNode Node in Nodes)
        {
            if (Node.Descriptor.Height > Depth)
            {
                Depth = Node.Descriptor.Height;
            }

            NodeIndex++;

            if (Node is BTreeLeafNode LeafNode)
            {
                LeafRecordCount += (uint)LeafNode.Records.Count;

                if (LeafNodeCount > 0)
                {
                    // Leaf links use the leaf's ordinal, not NodeIndex: the k-th leaf gets
                    // PreviousNode k-1 (unset for the first) and NextNode k+1, so the second leaf
                    // links to 1 and 3.
                    Node.Descriptor.PreviousNode = LeafNodeCount;
                }

                LeafNodeCount++;
                Node.Descriptor.NextNode = LeafNodeCount + 1;
                PreviousLeafNode = LeafNode;

                if (HeaderNode.Header.FirstLeafNode == 0)
                {
                    HeaderNode.Header.FirstLeafNode = NodeIndex;
                }

                if (RootNodeID == 0)
                {
                    RootNodeID = NodeIndex; // a lone leaf is the root, until an index node is found
                }
            }

            if (Node is BTreeIndexNode IndexNode)
            {
                // An index node becomes root only when its height equals the greatest height seen
                // so far. With heights 1, 1, 2 in list order, node 3 becomes root.
                if (Node.Descriptor.Height == Depth)
                {
                    RootNodeID = NodeIndex;
                }

                RecordCount += (uint)IndexNode.Records.Count;
            }
        }

        if (PreviousLeafNode != null)
        {
            // The last leaf ends the chain with NextNode 0, and LastLeafNode takes the leaf count.
            PreviousLeafNode.Descriptor.NextNode = 0;
            HeaderNode.Header.LastLeafNode = LeafNodeCount;
        }

        HeaderNode.Header.TreeDepth = (ushort)Depth;
        HeaderNode.Header.RootNode  = RootNodeID;
        HeaderNode.Header.LeafRecords = LeafRecordCount;

        // Example: the header plus 3 nodes, with NodeSize 4096, is 16384 bytes. Aligned to a
        // 65536-byte clump, that gives TotalNodes 16 and FreeNodes 12.
        uint NodeCount = (uint)Nodes.Count + 1;
        uint NodeAlignedSize = NodeCount * NodeSize;

        NodeAlignedSize = StreamExtensions.Align(NodeAlignedSize, HeaderNode.Header.ClumpSize);
        HeaderNode.Header.TotalNodes = NodeAlignedSize / NodeSize;
        HeaderNode.Header.FreeNodes = HeaderNode.Header.TotalNodes - NodeCount;

        // Bits 0 to Nodes.Count mark the header and each listed node as used; the remaining bits
        // stay clear.
        BitArray Map = new BitArray(HeaderNode.MapSize * 8);

        for (int i = 0; i < Nodes.Count + 1; i++)
        {
            Map.Set(i, true);
        }

        HeaderNode.Map = Map;
        HeaderNode.Write(Writer);

        // The casts matter because the derived Write methods hide BTreeNode.Write rather than
        // override it. Through a BTreeNode reference, only the raw record list would be written.
        for (int i = 0; i < Nodes.Count; i++)
        {
            if (Nodes[i] is BTreeIndexOrLeafNode IndexOrLeafNode)
            {
                IndexOrLeafNode.Write(Writer);
            }
            else if (Nodes[i] is BTreeMapNode MapNode)
            {
                MapNode.Write(Writer);
            }
        }

        long HeaderWriterEnd = Writer.BaseStream.Position;
        // Pads the whole output, measured from the header's start, with the clump size; this
        // padding stands in for the free nodes, which are not written as nodes.
        Writer.WriteAlign((uint)(HeaderWriterEnd - HeaderWriterStart), HeaderNode.Header.ClumpSize);
    }
    #endregion

    #region Factory

    public BTreeIndexNode CreateIndexNode()
    {
        return (new BTreeIndexNode(HeaderNode));
    }

    public BTreeLeafNode CreateLeafNode()
    {
        return (new BTreeLeafNode(HeaderNode));
    }

    public BTreeMapNode CreateTreeMapNode()
    {
        return (new BTreeMapNode(HeaderNode));
    }
    #endregion
}
