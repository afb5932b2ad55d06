/*
 * Describes one catalog index key, a parent ID plus an HFS+ Unicode name, together with the node
 * number it points to. Read and Write cover only the key; CatalogBTree reads and writes PointerID
 * separately as the record's value.
 */
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG {
    public class CatalogIndex {
        public uint ParentID;
        public string Name;
        public uint PointerID;

        public CatalogIndex() { }
        public CatalogIndex(BinaryReader Reader) {
            Read(Reader);
        }

        public void Read(BinaryReader Reader) {
            ParentID = Reader.ReadUInt32BE();
            Name = HfsVolume.ReadHfsUnicodeString(Reader);
        }
        public void Write(BinaryWriter Writer) {
            Writer.WriteUInt32BE(ParentID);
            HfsVolume.WriteHfsUnicodeString(Writer, Name);
        }
    }
}
