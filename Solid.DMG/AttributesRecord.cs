/*
 * Represents three kinds of attribute record, each a big-endian header struct read and written
 * through the Read and Write methods of AttributesRecord. The key fields in the base class are not
 * part of that binary form; the tree reader fills them in after construction. Inline records also
 * carry the payload of Header.LogicalSize bytes that follows the header, and ReadData interprets
 * that payload according to the attribute name.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    public class AttributesExtent : AttributesRecord
    {

        public ATTRIBUTES_EXTENT_RECORD Header;

        public AttributesExtent (BinaryReader Reader)
        {
            Read(Reader);
        }

        public override void Read (BinaryReader Reader)
        {
            Header = Reader.ReadStruct<ATTRIBUTES_EXTENT_RECORD>(Endianness.BigEndian);
        }

        public override void Write (BinaryWriter Writer)
        {
            Writer.WriteStruct(Header, Endianness.BigEndian);
        }
    }

    public class AttributesForkData : AttributesRecord
    {

        public ATTRIBUTES_FORKDATA_RECORD Header;

        public AttributesForkData (BinaryReader Reader)
        {
            Read(Reader);
        }

        public override void Read (BinaryReader Reader)
        {
            Header = Reader.ReadStruct<ATTRIBUTES_FORKDATA_RECORD>(Endianness.BigEndian);
        }

        public override void Write (BinaryWriter Writer)
        {
            Writer.WriteStruct(Header, Endianness.BigEndian);
        }
    }

    public class AttributesInlineData : AttributesRecord
    {

        public ATTRIBUTES_INLINEDATA_RECORD Header;
        public DECMPFS_HEADER DecmpfsHeader;
        public byte[] Data = null;

        public AttributesInlineData (BinaryReader Reader)
        {
            Read(Reader);
        }

        /// <summary>
        /// Parses the stored Data bytes, so Read must have filled Data first.
        /// </summary>
        public void ReadData()
        {
            Data.ReaderProxy(DataReader =>
            {
                ReadData(DataReader);
            });
        }

        public void ReadData (BinaryReader Reader)
        {
            // The name match ignores case. For com.apple.decmpfs, the payload starts with a
            // little-endian decmpfs header, and the remaining LogicalSize minus header-size bytes
            // are read and discarded. com.apple.lastuseddate#PS is accepted without parsing, and
            // any other name only produces a trace message.
            if (string.Compare(KeyName, "com.apple.decmpfs", true) == 0)
            {
                DecmpfsHeader = Reader.ReadStruct<DECMPFS_HEADER>(Endianness.LittleEndian);
                Reader.ReadBytes((int) Header.LogicalSize - Marshal.SizeOf(DecmpfsHeader));
            }
            else if (string.Compare(KeyName, "com.apple.lastuseddate#PS", true) != 0)
            {
                Trace.WriteLine(string.Format("Encountered unknown inline attribute data type - {0}", KeyName));
            }
        }

        public override void Read (BinaryReader Reader)
        {
            Header = Reader.ReadStruct<ATTRIBUTES_INLINEDATA_RECORD>(Endianness.BigEndian);
            // The payload length comes from the header just read, so the header must be read
            // first.
            Data = Reader.ReadBytes((int) Header.LogicalSize);
        }

        public override void Write (BinaryWriter Writer)
        {
            // LogicalSize is refreshed from Data before writing so the header matches the payload
            // that follows.
            Header.LogicalSize = (uint) Data.Length;

            Writer.WriteStruct(Header, Endianness.BigEndian);
            Writer.Write(Data);
        }
    }

    public abstract class AttributesRecord
    {
        //The catalog node ID (CNID) that this attribute refers to
        public uint KeyID;

        //Name of the attribute
        public string KeyName;

        //Start block of the record
        public uint StartBlock;

        /* Binary input/output methods provided by child classes */

        public abstract void Read (BinaryReader Reader);

        public abstract void Write (BinaryWriter Writer);
    }
}
