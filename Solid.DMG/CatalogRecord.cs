/*
 * Serves as the base for every catalog record, holding the record type and the key, which is a
 * parent ID plus a name, with helpers that test the type. CreateIndex copies that key into a
 * CatalogIndex for use in index nodes.
 */
using System.Diagnostics;

namespace Solid.DMG {
    public abstract class CatalogRecord {
        public CATALOG_RECORD_TYPE Type;

        /// <summary>
        /// Virtual so that files and folders can derive the key ID from their Parent instead of
        /// storing it.
        /// </summary>
        public virtual uint KeyID { get; set; }
        public virtual string KeyName { get; set; }

        public bool IsFolder {
            get {
                if (Type == CATALOG_RECORD_TYPE.Folder) {
                    return true;
                }
                return false;
            }
        }
        public bool IsThread {
            get {
                if (Type == CATALOG_RECORD_TYPE.FileThread) {
                    return true;
                }
                if (Type == CATALOG_RECORD_TYPE.FolderThread) {
                    return true;
                }

                return false;
            }
        }

        public CatalogIndex CreateIndex(uint PointerID = 0) {
            return new CatalogIndex() {
                Name = KeyName,
                ParentID = KeyID,
                PointerID = PointerID,
            };
        }

        public virtual void Print() {
            Trace.WriteLine($"{GetType().ToString()} - {KeyID} - {KeyName}");
        }
    }
}
