/*
 * Reads and writes a B-tree of DSRecord entries as a header followed by a flat run of nodes, each
 * tagged by a 32-bit flag that selects an index or leaf node. ReadMaster must run before Read,
 * because Read loads exactly Header.NodeCount nodes. WriteMaster recomputes the node and record
 * counts from Nodes before it writes the header. Within a node, each index record carries a child
 * block ID ahead of it, and records are written sorted by name and then ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    public class DSBTreeNode
    {
        public BTREE_NODE_TYPE Type;
        public List<DSRecord> Records;

        public DSBTreeNode()
        {
            Records = new List<DSRecord>();
        }
    }

    public class DSBTreeIndexOrLeafNode : DSBTreeNode
    {
        public List<uint> BlockIDs = new List<uint>(); // the child block of each record in an index node

        public DSBTreeIndexOrLeafNode()
        {
        }

        public DSBTreeIndexOrLeafNode(BinaryReader Reader)
        {
            Read(Reader);
        }

        /// <summary>
        /// Type must already be set, because it decides whether each record is preceded by a 32-bit
        /// block ID. The subclass constructors set it before calling this.
        /// </summary>
        public void Read(BinaryReader Reader)
        {
            uint NumRecords = Reader.ReadUInt32BE();
            for (int i = 0; i < NumRecords; i++)
            {
                if (Type == BTREE_NODE_TYPE.Index)
                {
                    BlockIDs.Add(Reader.ReadUInt32BE());
                }

                DSRecord Record = new DSRecord(Reader);
                Records.Add(Record);
            }
        }

        public void Write(BinaryWriter Writer)
        {
            Writer.WriteInt32BE(Records.Count);
            // Ordinal comparison by Name and then ID makes the output order independent of culture
            // and of the list's current order.
            foreach (DSRecord Record in Records.OrderBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.ID, StringComparer.Ordinal))
            {
                if (Type == BTREE_NODE_TYPE.Index)
                {
                    // IndexOf finds the record's position in the unsorted list, so each block ID
                    // stays paired with its own record after sorting. A record without a matching
                    // entry gets 0.
                    Writer.WriteUInt32BE(BlockIDs.ElementAtOrDefault(Records.IndexOf(Record)));
                }

                Record.Write(Writer);
            }
        }
    }

    public class DSBTreeIndexNode : DSBTreeIndexOrLeafNode
    {
        public DSBTreeIndexNode()
        {
            Type = BTREE_NODE_TYPE.Index;
        }

        public DSBTreeIndexNode(BinaryReader Reader)
        {
            Type = BTREE_NODE_TYPE.Index;
            Read(Reader);
        }
    }

    public class DSBTreeLeafNode : DSBTreeIndexOrLeafNode
    {
        public DSBTreeLeafNode()
        {
            Type = BTREE_NODE_TYPE.Leaf;
        }

        public DSBTreeLeafNode(BinaryReader Reader)
        {
            Type = BTREE_NODE_TYPE.Leaf;
            Read(Reader);
        }
    }

    public class DSBTree
    {
        private DSBTREE_HEADER Header;
        public List<DSBTreeNode> Nodes;

        public uint BlockID
        {
            get { return Header.BlockID; }
        }

        public DSBTree()
        {
            // A new tree starts empty, with height 0, block ID 2 and 4096-byte pages. NodeCount
            // and RecordCount are filled in later by WriteMaster.
            Header = new DSBTREE_HEADER()
            {
                BlockID = 2,
                Height = 0,
                PageSize = 4096,
            };

            Nodes = new List<DSBTreeNode>();
        }

        public DSBTree(BinaryReader Reader)
            : this()
        {
            ReadMaster(Reader);
        }

        public void ReadMaster(BinaryReader Reader)
        {
            Header = Reader.ReadStruct<DSBTREE_HEADER>(Common.Endianness.Big);
        }

        public void Read(BinaryReader Reader)
        {
            for (int i = 0; i < Header.NodeCount; i++)
            {
                // Any nonzero flag means an index node. Write emits exactly 1 or 0.
                uint IsIndexNode = Reader.ReadUInt32BE();
                DSBTreeNode Node;
                if (IsIndexNode > 0)
                {
                    Node = new DSBTreeIndexNode(Reader);
                }
                else
                {
                    Node = new DSBTreeLeafNode(Reader);
                }

                Nodes.Add(Node);
            }
        }

        /// <summary>
        /// The counts are rebuilt from Nodes on every call, so the header matches whatever Write
        /// then emits for the same list.
        /// </summary>
        public void WriteMaster(BinaryWriter Writer)
        {
            Header.NodeCount = (uint)Nodes.Count;
            Header.RecordCount = 0;

            foreach (DSBTreeNode Node in Nodes)
            {
                Header.RecordCount += (uint)Node.Records.Count;
            }

            Writer.WriteStruct<DSBTREE_HEADER>(Header, Common.Endianness.Big);
        }

        public void Write(BinaryWriter Writer)
        {
            foreach (DSBTreeNode Node in Nodes)
            {
                uint IsIndexNode = System.Convert.ToUInt32(Node.Type == BTREE_NODE_TYPE.Index);
                Writer.WriteUInt32BE(IsIndexNode);
                (Node as DSBTreeIndexOrLeafNode).Write(Writer);
            }
        }
    }
}
