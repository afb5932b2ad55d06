/*
 * Loads the attributes B-tree and sorts its leaf records into three typed lists. Read first lets
 * the base BTree read every node. It then decodes each leaf record's key: a pad field, the owning
 * CNID, a start block and an HFS Unicode name. Finally it dispatches on the record type at the
 * start of the value. The lookup methods search those lists, so they find data only after Read has
 * run.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    public class AttributesBTree : BTree
    {

        public List<AttributesExtent> Extents = null;
        public List<AttributesForkData> ForkDatas = null;
        public List<AttributesInlineData> InlineDatas = null;

        public AttributesBTree()
        {
            NodeSize = HFSPLUS_CONSTANTS.ATTRIBUTES_MIN_NODE_SIZE;
            KeyCompare = BTREE_COMPARE_TYPE.None;
            MaxKeyLength = HFSPLUS_CONSTANTS.ATTRIBUTES_MAX_KEY_LENGTH;
            Extents = new List<AttributesExtent>();
            ForkDatas = new List<AttributesForkData>();
            InlineDatas = new List<AttributesInlineData>();
        }

        public void Read (BinaryReader Reader)
        {
            base.Read(Reader);

            // Only leaf nodes carry attribute records; index and other node types are skipped.
            var LeafNodes = Nodes.Where(N => N is BTreeIndexOrLeafNode && N.Descriptor.Type == BTREE_NODE_TYPE.Leaf);
            foreach (BTreeIndexOrLeafNode Node in LeafNodes)
            {
                foreach (var Record in Node.Records)
                {
                    var KeyName = string.Empty;
                    var KeyID = 0U;
                    var StartBlock = 0U;

                    Record.Key.ReaderProxy(KeyReader =>
                    {
                        KeyReader.ReadUInt16BE(); // pad
                        KeyID = KeyReader.ReadUInt32BE();
                        StartBlock = KeyReader.ReadUInt32BE();

                        KeyName = HfsVolume.ReadHfsUnicodeString(KeyReader);
                    });

                    Record.Value.ReaderProxy(ValueReader =>
                    {
                        var Type = (ATTRIBUTES_RECORD_TYPE) ValueReader.ReadInt32BE();
                        // Rewinding after peeking at the type lets each record class read its
                        // header struct from the start, type field included.
                        ValueReader.Seek(0, SeekOrigin.Begin);

                        // Record types other than these three are dropped without notice.
                        switch (Type)
                        {
                            case ATTRIBUTES_RECORD_TYPE.Extents:
                            {
                                var Extent = new AttributesExtent(ValueReader);
                                Extent.KeyID = KeyID;
                                Extent.KeyName = KeyName;
                                Extent.StartBlock = StartBlock;
                                Extents.Add(Extent);
                                break;
                            }

                            case ATTRIBUTES_RECORD_TYPE.ForkData:
                            {
                                var Data = new AttributesForkData(ValueReader);
                                Data.KeyID = KeyID;
                                Data.KeyName = KeyName;
                                Data.StartBlock = StartBlock;
                                ForkDatas.Add(Data);
                                break;
                            }

                            case ATTRIBUTES_RECORD_TYPE.InlineData:
                            {
                                var Data = new AttributesInlineData(ValueReader);
                                Data.KeyID = KeyID;
                                Data.KeyName = KeyName;
                                Data.StartBlock = StartBlock;
                                // Inline records are parsed further right away, which decodes a
                                // decmpfs header when the attribute name calls for it.
                                Data.ReadData();
                                InlineDatas.Add(Data);
                                break;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Returns the first record with that CNID in leaf order, or null. A file with several
        /// attributes of one kind yields only the first.
        /// </summary>
        public AttributesExtent GetExtentById (uint ID)
        {
            return Extents.Find(R => R.KeyID == ID);
        }

        public AttributesForkData GetForkDataById (uint ID)
        {
            return ForkDatas.Find(R => R.KeyID == ID);
        }

        public AttributesInlineData GetInlineDataById (uint ID)
        {
            return InlineDatas.Find(R => R.KeyID == ID);
        }
    }
}
