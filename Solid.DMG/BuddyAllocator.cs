/*
 * Reads and writes a buddy-allocated file made of a fixed header, an information block listing
 * every block's offset and size, named directory entries pointing at blocks, and 32 free lists.
 * Each directory entry leads to a master block read by the DSBTree, which names the block holding
 * the tree itself. Reading therefore goes header, info block, directory, master block, tree block,
 * and Write follows the same order. The constructor fills a default layout with three blocks and
 * one "DSDB" entry at block 1. The record helpers edit the tree's nodes in memory only; nothing
 * reaches the stream until Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    public class BuddyAllocator
    {
        #region Internals

        private BUDDY_ALLOC_HEADER Header;

        #endregion

        #region Fields

        public uint BlockCount;
        public uint DirectoryCount = 0;

        /// <summary>
        /// A single tree shared by all directory entries, so each entry's read or write goes
        /// through this one object.
        /// </summary>
        public DSBTree Tree;

        public List<BuddyBlock> Blocks;
        public List<BuddyDirectory> DirectoryEntries;
        /// <summary>
        /// One list per power of two up to 2^31. Write replaces whatever Read loaded with its own
        /// values.
        /// </summary>
        public List<List<UInt32>> FreeLists;
        #endregion

        #region Constructors

        public BuddyAllocator()
        {
            Header = new BUDDY_ALLOC_HEADER();
            Header.Disk = 1;
            Header.Signature = BUDDY_CONTANTS.SIGNATURE;
            Header.InfoBlockOffset = 0x800;
            Header.InfoBlockOffsetCopy = Header.InfoBlockOffset;
            Header.InfoBlockSize = 0x800;
            Header.Unknown1 = 0x100C;
            Header.Unknown2 = 0x87;
            Header.Unknown3 = 0x200B;

            Blocks = new List<BuddyBlock>();

            // Block 0 is the information block itself, at the offset and size the header names.
            // Block 1 is the block the default directory entry points to.
            Blocks.Add(new BuddyBlock(Header.InfoBlockOffset, Header.InfoBlockSize));
            Blocks.Add(new BuddyBlock(0x20, 0x20));
            Blocks.Add(new BuddyBlock(0x1000, 0x1000));

            DirectoryEntries = new List<BuddyDirectory>();
            DirectoryEntries.Add(new BuddyDirectory("DSDB", 1));

            FreeLists = new List<List<UInt32>>();

            Tree = new DSBTree();
        }

        public BuddyAllocator(BinaryReader Reader) : this()
        {
            Read(Reader);
        }
        #endregion

        #region Functions

        public void Read(BinaryReader Reader)
        {
            /* Read information block */

            Header = Reader.ReadStruct<BUDDY_ALLOC_HEADER>(Common.Endianness.Big);

            // Header offsets are seeked from the stream start, so the reader must begin at the
            // start of the file.
            Reader.Seek(Header.InfoBlockOffset, SeekOrigin.Begin);

            uint HeaderOffsetCopy = Reader.ReadUInt32BE();
            BlockCount = Reader.ReadUInt32BE();
            uint Padding = Reader.ReadUInt32BE();

            Blocks.Clear();

            for (int i = 0; i < BlockCount; i++)
            {
                BuddyBlock Block = new BuddyBlock(Reader);
                Blocks.Add(Block);
            }

            // The block table is padded to a multiple of 256 entries: 3 blocks need 253 padding
            // words, and a count already divisible by 256 needs none.
            for (int i = 0; i < (256 - BlockCount % 256) % 256; i++)
            {
                Padding = Reader.ReadUInt32BE();
            }

            DirectoryCount = Reader.ReadUInt32BE();
            DirectoryEntries.Clear();

            for (int i = 0; i < DirectoryCount; i++)
            {
                BuddyDirectory DirectoryEntry = new BuddyDirectory(Reader);
                DirectoryEntries.Add(DirectoryEntry);
            }

            FreeLists.Clear();

            // Exactly 32 free lists follow, each stored as a count and then that many offsets.
            for (int i = 0; i < 0x20; i++)
            {
                UInt32 EntryCount = Reader.ReadUInt32BE();
                var Offsets = new List<UInt32>();

                for (int j = 0; j < EntryCount; j++)
                {
                    UInt32 Offset = Reader.ReadUInt32BE();
                    Offsets.Add(Offset);
                }

                FreeLists.Add(Offsets);
            }

            foreach (BuddyDirectory DirectoryEntry in DirectoryEntries)
            {
                // Block offsets are used shifted by 4 bytes, here and in Write alike. ReadMaster
                // must run first because it sets Tree.BlockID, which picks the block the tree is
                // read from.
                Reader.Seek(Blocks[(int)DirectoryEntry.BlockID].Offset + 4, SeekOrigin.Begin);

                Tree.ReadMaster(Reader);

                Reader.Seek(Blocks[(int)Tree.BlockID].Offset + 4, SeekOrigin.Begin);
                Tree.Read(Reader);
            }
        }

        public void Write(BinaryWriter Writer)
        {
            // The header goes at the writer's current position, while later seeks are from the
            // stream start, so the writer should begin at position 0.
            Writer.WriteStruct(Header, Common.Endianness.Big);

            /* Write information block */

            Writer.Seek(Header.InfoBlockOffset, SeekOrigin.Begin);

            Writer.WriteUInt32BE(0);
            Writer.WriteUInt32BE((UInt32)Blocks.Count);
            Writer.WriteUInt32BE(0);

            foreach (BuddyBlock Block in Blocks)
            {
                Block.Write(Writer);
            }

            // Uses the same padding rule as Read, so the block table always ends on a multiple of
            // 256 entries.
            for (int i = 0; i < (256 - Blocks.Count % 256) % 256; i++)
            {
                Writer.WriteUInt32BE(0);
            }

            Writer.WriteUInt32BE((UInt32)DirectoryEntries.Count);

            foreach (BuddyDirectory DirectoryEntry in DirectoryEntries)
            {
                DirectoryEntry.Write(Writer);
            }

            FreeLists.Clear();

            // Starts list i with the single offset 2^i, from 1 up to 2^31.
            for (int i = 0; i < 0x20; i++)
            {
                var Offsets = new List<UInt32>();

                UInt32 Offset = (UInt32)Math.Pow(2, i);
                Offsets.Add(Offset);

                FreeLists.Add(Offsets);
            }

            /* Now clear our free lists */

            foreach (BuddyBlock Block in Blocks)
            {
                foreach (List<UInt32> FreeList in FreeLists)
                {
                    if (FreeList.Count == 0)
                    {
                        continue;
                    }

                    // A list is emptied when its offset is below 0x20 or above 1 GiB (lists 0 to 4
                    // and 31), or lies inside any block. With the default blocks, 0x20, 0x800 and
                    // 0x1000 fall in blocks 1, 0 and 2, so lists 5, 11 and 12 are emptied. Offset
                    // 0x40 survives because each block's end is exclusive.
                    if (FreeList[0] < 0x20 || FreeList[0] > (1024 * 1024 * 1024))
                    {
                        FreeList.Clear();
                        continue;
                    }

                    if (FreeList[0] >= Block.Offset && FreeList[0] < (Block.Offset + Block.Size))
                    {
                        FreeList.Clear();
                        continue;
                    }
                }
            }

            foreach (List<UInt32> FreeList in FreeLists)
            {
                Writer.WriteUInt32BE((UInt32)FreeList.Count);

                foreach (var Entry in FreeList)
                {
                    Writer.WriteUInt32BE(Entry);
                }
            }

            foreach (BuddyDirectory DirectoryEntry in DirectoryEntries)
            {
                Writer.Seek(Blocks[(int)DirectoryEntry.BlockID].Offset + 4, SeekOrigin.Begin);

                // WriteMaster runs first and the tree goes to the block named by Tree.BlockID,
                // mirroring the order in Read.
                Tree.WriteMaster(Writer);

                Writer.Seek(Blocks[(int)Tree.BlockID].Offset + 4, SeekOrigin.Begin);
                Tree.Write(Writer);
                // Pads after the tree using the tree block's size.
                Writer.WriteAlign(Blocks[(int)Tree.BlockID].Size);
            }
        }

        public void AddRecord(DSRecord Record)
        {
            // An empty tree gets one leaf node so the record has somewhere to go.
            if (Tree.Nodes.Count == 0)
            {
                Tree.Nodes.Add(new DSBTreeLeafNode());
            }

            // Only the first node receives the record; the loop exits after one pass.
            foreach (var TreeNode in Tree.Nodes)
            {
                TreeNode.Records.Add(Record);
                break;
            }
        }

        /// <summary>
        /// Adds the record even when one with the same name and ID already exists; the GetOrCreate
        /// methods check first.
        /// </summary>
        public DSRecord CreateRecordByNameID(string Name, string ID)
        {
            DSRecord Record = new DSRecord(Name, ID);
            AddRecord(Record);

            return Record;
        }

        /// <summary>
        /// A linear scan over every node in which the first match by ID wins, whatever the record's
        /// name.
        /// </summary>
        public DSRecord GetRecordByID(string ID)
        {
            foreach (DSBTreeNode TreeNode in Tree.Nodes)
            {
                foreach (DSRecord Record in TreeNode.Records)
                {
                    if (Record.ID == ID)
                    {
                        return Record;
                    }
                }
            }

            return null;
        }

        public DSRecord GetRecordByNameID(string Name, string ID)
        {
            foreach (DSBTreeNode TreeNode in Tree.Nodes)
            {
                foreach (DSRecord Record in TreeNode.Records)
                {
                    if (Record.Name == Name && Record.ID == ID)
                    {
                        return Record;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null both when no record matches and when the matching record holds a different
        /// data type.
        /// </summary>
        public UInt32? GetRecordDataLongByID(string Name, string ID)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record != null)
            {
                if (Record.Data is DSRecordDataUInt32 IntData)
                {
                    return IntData.Value;
                }
            }
            return null;
        }

        public bool? GetRecordDataBoolByID(string Name, string ID)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record != null)
            {
                if (Record.Data is DSRecordDataBool IntData)
                {
                    return IntData.Value;
                }
            }
            return null;
        }

        public UInt16? GetRecordDataShortByID(string Name, string ID)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record != null)
            {
                if (Record.Data is DSRecordDataUInt16 ShortData)
                {
                    return ShortData.Value;
                }
            }
            return null;
        }

        public byte[] GetRecordDataBlobByID(string Name, string ID)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record != null)
            {
                if (Record.Data is DSRecordDataBlob BlobData)
                {
                    return BlobData.Value;
                }
            }
            return null;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Replaces the Data of the existing record, or of a new one added to the first node. Any
        /// previous value or data type is discarded.
        /// </summary>
        public void GetOrCreateDataLongByID(string Name, string ID, UInt32 Value)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record == null)
            {
                Record = CreateRecordByNameID(Name, ID);
            }

            Record.Data = new DSRecordDataUInt32(Value);
        }

        public void GetOrCreateDataShortByID(string Name, string ID, UInt16 Value)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record == null)
            {
                Record = CreateRecordByNameID(Name, ID);
            }

            Record.Data = new DSRecordDataUInt16(Value);
        }

        public void GetOrCreateDataBoolByID(string Name, string ID, bool Value)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record == null)
            {
                Record = CreateRecordByNameID(Name, ID);
            }

            Record.Data = new DSRecordDataBool(Value);
        }

        public void GetOrCreateDataBlobByID(string Name, string ID, byte[] Value)
        {
            DSRecord Record = GetRecordByNameID(Name, ID);
            if (Record == null)
            {
                Record = CreateRecordByNameID(Name, ID);
            }

            Record.Data = new DSRecordDataBlob(Value);
        }
        #endregion
    }
}
