/*
 * Provides the shared base for files and folders, forming the in-memory tree that the catalog tree
 * flattens. The Parent setter keeps the parent's Children list in step, KeyID is derived from the
 * parent's ID, and GetChildren yields children in catalog name order. CreateThread builds the
 * thread record that maps an item's own ID back to its parent and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solid.DMG {
    public abstract class CatalogFileOrFolder : CatalogRecord {
        public string Path;
        public abstract uint ID { get; set; }
        /// <summary>
        /// Computed from the tree, so it follows re-parenting and Update's renumbering. A
        /// parentless node reports the root-parent ID.
        /// </summary>
        public override uint KeyID {
            get {
                if (Parent != null) {
                    return Parent.ID;
                }
                return (uint)CATALOG_ID.RootParent;
            }
            set {
                keyID = value;
            }
        }
        public string Name {
            get {
                // Leading and trailing NUL and carriage-return characters are removed from the
                // stored key name. For example, "_foo" is stored as ".foo", while "_CodeSignature"
                // stays unchanged.
                return KeyName.Trim('\0', '\r');
            }
            set {
                // Hack - Convert names that start with an underscore to dot. This is a workaround to fix Mac OS X resource forks.
                if (value.StartsWith("_") && value != "_CodeSignature") {
                    KeyName = "." + value.Substring(1, value.Length - 1);
                }
                else {
                    KeyName = value;
                }
            }
        }

        /// <summary>
        /// Joins key names from the top ancestor down with "/". For example, the default root, a
        /// folder "App" and a file "x" give "Untitled/App/x".
        /// </summary>
        public string RelativePath {
            get {
                if (Parent == null) {
                    return KeyName;
                }
                return Parent.RelativePath + "/" + KeyName;
            }
        }

        private uint keyID;
        private CatalogFileOrFolder parent;
        public CatalogFileOrFolder Parent {
            get {
                return parent;
            }
            // A non-null value appends this node to that parent's Children. Null removes it from
            // the current parent's Children.
            set {
                if (value != null) {
                    value.Children.Add(this);
                }
                else if (parent != null) {
                    parent.Children.Remove(this);
                }

                parent = value;
            }
        }
        public List<CatalogFileOrFolder> Children;

        public CatalogFileOrFolder() {
            Children = new List<CatalogFileOrFolder>();
        }

        /// <summary>
        /// Sorts by lowercased name using ordinal comparison. Names that tie then put files before
        /// folders, since false sorts before true.
        /// </summary>
        public IEnumerable<CatalogFileOrFolder> GetChildren() {
            var SortedChildren = Children
                .OrderBy(C => C, new CatalogComparer())
                .ThenBy(C => C.IsFolder);

            foreach (var Child in SortedChildren) {
                yield return Child;
            }
        }

        /// <summary>
        /// The thread is keyed by this item's own ID and records the parent's ID and the item's key
        /// name.
        /// </summary>
        public CatalogThread CreateThread() {
            var Thread = new CatalogThread();

            if (Type == CATALOG_RECORD_TYPE.File) {
                Thread.Type = CATALOG_RECORD_TYPE.FileThread;
            }
            else if (Type == CATALOG_RECORD_TYPE.Folder) {
                Thread.Type = CATALOG_RECORD_TYPE.FolderThread;
            }

            Thread.Name = KeyName;
            Thread.KeyID = ID;
            Thread.ParentID = KeyID;

            return Thread;
        }

        public abstract void SyncAttributesToFileSystem(string Path);
        public abstract void SyncAttributesFromFileSystem(string Path);
        
        public class CatalogComparer : IComparer<CatalogFileOrFolder> {
            public int Compare(CatalogFileOrFolder A, CatalogFileOrFolder B) {
                return string.Compare(A.KeyName.ToLower(), B.KeyName.ToLower(), StringComparison.Ordinal);
            }
        }
    }
}
