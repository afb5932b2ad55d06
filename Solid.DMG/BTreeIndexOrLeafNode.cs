/*
 * Shared logic for index and leaf nodes, which treat each raw record as a length-prefixed key
 * followed by a value. Read lets BTreeNode split the node into raw records and then parses each
 * into a key/value pair. Write encodes the pairs back into raw records and lets BTreeNode lay them
 * out. Records, BytesUsed, BytesFree, Read and Write hide the base members, so callers need a
 * reference of this type to get the key/value behavior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Solid.Common.Extensions;

namespace Solid.DMG;

public abstract class BTreeIndexOrLeafNode : BTreeNode
{
    #region Fields

    /// <summary>
    /// KeySize is the byte width of each key's length prefix (1 or 2; any other value writes no
    /// prefix). KeyLength is a fixed key length, or 0 for keys that use their own length.
    /// </summary>
    public int KeySize = 0;
    public int KeyLength = 0;

    public new List<KeyValuePair<byte[], byte[]>> Records;

    public List<byte[]> RawRecords => base.Records;
    #endregion

    #region Constructors

    public BTreeIndexOrLeafNode(uint Size = 0, int KeySize = 0, int KeyLength = 0) :  base(Size)
    {
        this.KeySize = KeySize;
        this.KeyLength = KeyLength;

        Records = new List<KeyValuePair<byte[], byte[]>>();
    }
    #endregion

    #region Properties

    public new uint BytesUsed
    {
        get
        {
            // Counts each record through GetRecordSize, with its padding and 4 bytes of overhead.
            // The base class instead counts the raw length plus a 2-byte offset.
            int Size = HeaderSize;

            foreach (KeyValuePair<byte[], byte[]> Record in Records)
            {
                Size += GetRecordSize(Record);
            }

            Size += FooterSize;
            return (uint)Size;
        }
    }

    public new uint BytesFree
    {
        get
        {
            return Size - BytesUsed;
        }
    }

    #endregion

    #region Functions

    public new void Read(BinaryReader Reader)
    {
        base.Read(Reader);
    
        foreach (byte[] RecordData in base.Records)
        {
            StreamExtensions.ReaderProxy(RecordData, (RecordReader) =>
            {
                // With KeySize 1 or 2, the prefix read below replaces KeyLength, which applies
                // only when there is no prefix.
                int RecordKeyLength = KeyLength;

                if (KeySize == Marshal.SizeOf(typeof(byte)))
                {
                    RecordKeyLength = RecordReader.ReadByte();
                }
                else if (KeySize == Marshal.SizeOf(typeof(UInt16)))
                {
                    RecordKeyLength = RecordReader.ReadUInt16BE();
                }

                byte[] Key = RecordReader.ReadBytes(RecordKeyLength);

                // The prefix plus key is padded to an even length. For example, KeySize 2 with a
                // 5-byte key skips one byte, making RecordKeyLength 6.
                if ((KeySize + RecordKeyLength) % 2 != 0)
                {
                    RecordReader.ReadByte();
                    RecordKeyLength += 1;
                }

                // The value is the rest of the record: a 20-byte record in the example above gives
                // 20-2-6 = 12 value bytes. Any pad byte written after an odd-length value is
                // included.
                uint ValueLength = (uint)(RecordReader.BaseStream.Length - KeySize - RecordKeyLength);
                byte[] Value = RecordReader.ReadBytes((int)ValueLength);

                KeyValuePair<byte[], byte[]> Record = new KeyValuePair<byte[], byte[]>(Key, Value);
                Records.Add(Record);
            });
        }
    }

    public new void Write(BinaryWriter Writer)
    {
        base.Records.Clear();

        foreach (KeyValuePair<byte[], byte[]> Record in Records)
        {
            byte[] RecordData = Writer.WriteProxy((RecordWriter) =>
            {
                int RecordKeyLength = KeyLength;

                if (RecordKeyLength == 0)
                {
                    RecordKeyLength = Record.Key.Length;
                }

                if (KeySize == Marshal.SizeOf(typeof(byte)))
                {
                    RecordWriter.Write((byte)RecordKeyLength);
                }
                else if (KeySize == Marshal.SizeOf(typeof(UInt16)))
                {
                    RecordWriter.WriteUInt16BE((UInt16)RecordKeyLength);
                }

                RecordWriter.Write(Record.Key);
                // A key shorter than a fixed KeyLength is filled with zeros up to that length.
                RecordWriter.WritePadding((uint)(RecordKeyLength - Record.Key.Length));

                // Padding follows both the key and the value, so each part ends at an even
                // position in the record writer.
                if ((RecordWriter.BaseStream.Position % 2) != 0)
                {
                    RecordWriter.Write((byte)0x00);
                }

                RecordWriter.Write(Record.Value);

                if ((RecordWriter.BaseStream.Position % 2) != 0)
                {
                    RecordWriter.Write((byte)0x00);
                }
            });

            base.Records.Add(RecordData);
        }

        base.Write(Writer);
    }

    public int GetRecordSize(KeyValuePair<byte[], byte[]> Record)
    {
        /* The key is padded and the value is checked if size is multiple of 2 */

        int RecordDataSize = KeySize + Record.Key.Length;

        // Example: KeySize 2, a 5-byte key and a 3-byte value. The key part 7 rounds to 8, adding
        // 3 gives 11, which rounds to 12, and the base adds 4 for a total of 16.
        if ((RecordDataSize % 2) != 0)
        {
            RecordDataSize++;
        }

        RecordDataSize += Record.Value.Length;

        if ((RecordDataSize % 2) != 0)
        {
            RecordDataSize++;
        }

        return base.GetRecordSize(RecordDataSize);
    }

    public bool CanContainRecord(KeyValuePair<byte[], byte[]> Record)
    {
        return ((BytesFree >= GetRecordSize(Record)) ? true : false);
    }
    #endregion
}
