/*
 * Represents a thread record: a header holding the parent ID, followed by an HFS+ Unicode name,
 * both written big-endian. KeyName starts empty, so a thread's key is its item's ID with an empty
 * name, while Name holds the item's own name.
 */
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG {
    public class CatalogThread : CatalogRecord {
        public CATALOG_THREAD_RECORD Header;
        public string Name;

        /// <summary>
        /// Stored in the header, so it is written out with the struct.
        /// </summary>
        public uint ParentID {
            get {
                return Header.ParentID;
            }
            set {
                Header.ParentID = value;
            }
        }

        public CatalogThread() {
            KeyName = string.Empty;
        }
        public CatalogThread(uint ParentID) : this() {
            this.ParentID = ParentID;
        }
        public CatalogThread(BinaryReader Reader) : this() {
            Read(Reader);
        }

        public void Read(BinaryReader Reader) {
            Header = Reader.ReadStruct<CATALOG_THREAD_RECORD>(Common.Endianness.Big);
            Name = HfsVolume.ReadHfsUnicodeString(Reader);
        }
        public void Write(BinaryWriter Writer) {
            Writer.WriteStruct(Header, Common.Endianness.Big);
            HfsVolume.WriteHfsUnicodeString(Writer, Name);
        }
    }
}
