/*
 * Holds an HFS+ catalog as a flat list of folder, file and thread records, and converts between
 * that list and the leaf and index nodes kept by the BTree base class. Read decodes leaf records
 * into CatalogFolder, CatalogFile and CatalogThread objects and collects index keys from index
 * nodes. To build an image, callers attach items under Root with Add, AddWithData or AddAlias,
 * which only link them into the parent's Children. Update then numbers the tree and rebuilds
 * Records from Root. Write serializes only Records, so Update has to run after the tree changes
 * and before Write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG {
    public class CatalogBTree : BTree {

        /// <summary>
        /// Top of the in-memory tree. Read replaces it with the folder whose key parent is the
        /// root-parent ID, and Update numbers and flattens everything below it.
        /// </summary>
        public CatalogFolder Root;
        /// <summary>
        /// Flat record list that Write packs into leaf nodes. Update clears it and regenerates it
        /// from the Root tree.
        /// </summary>
        private List<CatalogRecord> Records;
        /// <summary>
        /// Next ID that UpdateNode hands out. Update resets it to the first user catalog ID before
        /// numbering.
        /// </summary>
        public uint NextCatalogID;
        /// <summary>
        /// Index keys gathered by Read. Write clears them and recreates one entry for the first
        /// record of each leaf node.
        /// </summary>
        public List<CatalogIndex> Indexes;

        /// <summary>
        /// Each access filters Records into a new list, so the ID lookups below scan every record
        /// on each call.
        /// </summary>
        public List<CatalogFile> Files => Records.OfType<CatalogFile>().ToList();
        public List<CatalogFolder> Folders => Records.OfType<CatalogFolder>().ToList();
        public List<CatalogThread> Threads => Records.OfType<CatalogThread>().ToList();
        /// <summary>
        /// Prefers the catalog record that carries the root-folder ID. It falls back to Root.Name
        /// when Records has no such folder, as before the first Update.
        /// </summary>
        public string RootFolderName {
            get {
                var Folder = GetFolderByID((uint)CATALOG_ID.RootFolder);
                if (Folder == null) {
                    return Root.Name;
                }
                return Folder.Name;
            }
            set {
                // If the root folder name changes, so should everything else, even if we never find it
                Root.Name = value;

                // The stored folder record, and then its thread, are renamed only when Records
                // already holds them. Root itself is renamed unconditionally.
                var Folder = GetFolderByID((uint)CATALOG_ID.RootFolder);
                if (Folder != null) {
                    Folder.Name = value;
                    var Thread = GetThreadByKeyID((uint)CATALOG_ID.RootFolder);
                    if (Thread != null) {
                        Thread.Name = value;
                    }
                }
            }
        }

        /// <summary>
        /// A new tree starts empty, with a parentless root folder named "Untitled" that Update
        /// numbers later.
        /// </summary>
        public CatalogBTree() {
            NodeSize = HFSPLUS_CONSTANTS.CATALOG_MIN_NODE_SIZE;
            MaxKeyLength = HFSPLUS_CONSTANTS.CATALOG_MAX_KEY_LENGTH;

            Records = new List<CatalogRecord>();
            Indexes = new List<CatalogIndex>();
            Root = new CatalogFolder("Untitled");
        }

        public void Read(BinaryReader Reader) {
            base.Read(Reader);

            // Each leaf key is a big-endian parent ID followed by an HFS+ Unicode name. Each value
            // starts with a big-endian record-type word that selects how the rest is parsed.
            foreach (var Node in Nodes.OfType<BTreeLeafNode>()) {
                foreach (var Item in Node.Records) {
                    var KeyName = String.Empty;
                    var KeyID = UInt32.MinValue;
                    Item.Key.ReaderProxy((KeyReader) => {
                        KeyID = KeyReader.ReadUInt32BE();
                        KeyName = HfsVolume.ReadHfsUnicodeString(KeyReader);
                    });

                    Item.Value.ReaderProxy((ValueReader) => {
                        var Type = (CATALOG_RECORD_TYPE)ValueReader.ReadUInt16BE();
                        // The parent resolves only if a folder with ID KeyID was already decoded
                        // from an earlier record; otherwise it stays null. Setting Parent also
                        // adds the new record to that folder's Children.
                        var ParentRecord = GetFolderByID(KeyID);

                        if (Type == CATALOG_RECORD_TYPE.Folder) {
                            var Folder = new CatalogFolder(ValueReader);
                            Folder.Parent = ParentRecord;
                            Folder.KeyID = KeyID;
                            Folder.KeyName = KeyName;

                            Records.Add(Folder);

                            // The folder whose key parent is the root-parent ID becomes Root.
                            if (KeyID == (uint)CATALOG_ID.RootParent) {
                                Root = Folder;
                            }
                        }
                        else if (Type == CATALOG_RECORD_TYPE.File) {
                            var File = new CatalogFile(ValueReader);
                            File.Parent = ParentRecord;
                            File.KeyID = KeyID;
                            File.KeyName = KeyName;

                            Records.Add(File);
                        }
                        else if (Type == CATALOG_RECORD_TYPE.FolderThread || Type == CATALOG_RECORD_TYPE.FileThread) {
                            // Both file and folder thread records are parsed the same way, and
                            // Type keeps which of the two it was.
                            var Thread = new CatalogThread(ValueReader);
                            Thread.Type = Type;
                            Thread.KeyID = KeyID;
                            Thread.Name = KeyName;

                            Records.Add(Thread);
                        }
                    });
                }
            }

            // Index records are parsed after all leaves. Each value is a 4-byte big-endian node
            // number.
            foreach (var Node in Nodes.OfType<BTreeIndexNode>()) {
                foreach (var Item in Node.Records) {
                    var Index = new CatalogIndex();
                    Item.Key.ReaderProxy((KeyReader) => {
                        Index.Read(KeyReader);
                    });

                    Item.Value.ReaderProxy((ValueReader) => {
                        Index.PointerID = ValueReader.ReadUInt32BE();
                    });

                    Indexes.Add(Index);
                }
            }
        }

        public void Write(BinaryWriter Writer) {
            // The node list and index entries are rebuilt from scratch, so any nodes read earlier
            // are discarded.
            Nodes.Clear();
            Indexes.Clear();

            var Node = CreateLeafNode();
            var AddIndex = false;
            KeyValuePair<byte[], byte[]> KVP;

            // Records are sorted by parent ID only. OrderBy is stable, so records sharing a parent
            // ID keep the order in which Update inserted them: name order for children, with a
            // folder's thread ahead of its own children.
            foreach (var Record in Records.OrderBy(R => R.KeyID)) {
                var Key = Writer.WriteProxy((KeyWriter) => {
                    KeyWriter.WriteUInt32BE(Record.KeyID);
                    HfsVolume.WriteHfsUnicodeString(KeyWriter, Record.KeyName);
                });

                var Value = Writer.WriteProxy((ValueWriter) => {
                    ValueWriter.WriteUInt16BE((UInt16)Record.Type);

                    if (Record is CatalogFolder) {
                        var Folder = Record as CatalogFolder;
                        Folder.Write(ValueWriter);
                    }
                    else if (Record is CatalogFile) {
                        var File = Record as CatalogFile;
                        File.Write(ValueWriter);
                    }
                    else if (Record is CatalogThread) {
                        var Thread = Record as CatalogThread;
                        Thread.Write(ValueWriter);
                    }
                });

                KVP = new KeyValuePair<byte[], byte[]>(Key, Value);
                // When the encoded record does not fit, the full leaf is appended to Nodes and a
                // fresh leaf is started. Resetting AddIndex makes the next record produce an index
                // entry for the new leaf.
                if (Node.CanContainRecord(KVP) == false) {
                    Nodes.Add(Node);

                    AddIndex = false;
                    Node = CreateLeafNode();
                }

                // Only the first record placed in each leaf node gets an index entry. The entry is
                // made after any flush, so it describes the node that actually receives the
                // record.
                if (AddIndex == false) {
                    var Index = Record.CreateIndex();
                    // Node numbers are positions in Nodes plus one. The current leaf will be
                    // appended at position Nodes.Count, so it gets number Nodes.Count + 1. For
                    // example, the first leaf is node 1, and after it is flushed the next leaf is
                    // node 2.
                    Index.PointerID = (uint)(Nodes.Count + 1);
                    Indexes.Add(Index);

                    AddIndex = true;
                }

                Node.Records.Add(KVP);
            }

            // The last, partly filled leaf is appended only if it holds a record.
            if (Node.Records.Count > 0) {
                Nodes.Add(Node);
            }

            // The first index level holds one entry per leaf. Level tracks every node of this
            // level, including the current one, so the loop below can build the levels above it.
            var IndexNode = CreateIndexNode();
            var Level = new List<BTreeNode> { IndexNode };
            foreach (var Index in Indexes) {
                var Key = Writer.WriteProxy((KeyWriter) => {
                    Index.Write(KeyWriter);
                });

                var Value = Writer.WriteProxy((ValueWriter) => {
                    ValueWriter.WriteUInt32BE(Index.PointerID);
                });

                KVP = new KeyValuePair<byte[], byte[]>(Key, Value);
                // A full index node is appended to Nodes, and its replacement joins the same
                // level.
                if (IndexNode.CanContainRecord(KVP) == false) {
                    Nodes.Add(IndexNode);
                    IndexNode = CreateIndexNode();
                    Level.Add(IndexNode);
                }

                IndexNode.Records.Add(KVP);
            }

            if (IndexNode.Records.Count > 0) {
                Nodes.Add(IndexNode);
            }

            // add index levels above until a single root node is left, and link the nodes of each level
            while (Level.Count > 1) {
                var Upper = new List<BTreeNode>();
                for (var I = 0; I < Level.Count; I++) {
                    var Child = (BTreeIndexNode)Level[I];
                    // Sibling links use the same position-plus-one numbering, with 0 meaning there
                    // is no neighbour at that end of the level.
                    Child.Descriptor.PreviousNode = I > 0 ? (uint)Nodes.IndexOf(Level[I - 1]) + 1 : 0;
                    Child.Descriptor.NextNode = I < Level.Count - 1 ? (uint)Nodes.IndexOf(Level[I + 1]) + 1 : 0;

                    var ChildID = (uint)Nodes.IndexOf(Child) + 1;
                    // Each child is represented in the level above by its first key and its own
                    // node number.
                    KVP = new KeyValuePair<byte[], byte[]>(Child.Records[0].Key, Writer.WriteProxy((ValueWriter) => {
                        ValueWriter.WriteUInt32BE(ChildID);
                    }));

                    // A parent node is started for the first child and again whenever the current
                    // parent is full. It sits one level higher than the child and is appended to
                    // Nodes at once, so its node number is fixed. For example, three first-level
                    // nodes that fit in one parent give a single root, and the loop ends.
                    if (Upper.Count == 0 || IndexNode.CanContainRecord(KVP) == false) {
                        IndexNode = CreateIndexNode();
                        IndexNode.Descriptor.Height = (byte)(Child.Descriptor.Height + 1);
                        Nodes.Add(IndexNode);
                        Upper.Add(IndexNode);
                    }

                    IndexNode.Records.Add(KVP);
                }

                Level = Upper;
            }

            // The base class writes the node list assembled above.
            base.Write(Writer);
        }

        /// <summary>
        /// Matches the item's own ID stored in its header. It returns null when nothing matches, as
        /// List.Find does.
        /// </summary>
        public CatalogFile GetFileByID(uint ID) {
            return Files.Find((R) => R.ID == ID);
        }

        public CatalogFolder GetFolderByID(uint ID) {
            return Folders.Find((R) => R.ID == ID);
        }

        /// <summary>
        /// Thread records are looked up by their key ID, which is the ID of the item they describe.
        /// </summary>
        public CatalogThread GetThreadByKeyID(uint ID) {
            return Threads.Find((R) => R.KeyID == ID);
        }

        /// <summary>
        /// A directory path adds its entries under Parent, without a folder for the directory
        /// itself, and recurses into subfolders. A plain file path adds a single file. Nodes are
        /// only linked into the tree; Records changes only at Update.
        /// </summary>
        public void Add(string Path, CatalogFileOrFolder Parent = null, IProgress<AsyncStatus> Progress = null) {
            var File = new FileInfo(Path);
            if (Parent == null) {
                Parent = Root;
            }

            CatalogFileOrFolder Node;

            // Add Dir, read children
            if (File.IsDirectory()) {
                // Skips any entry whose name already exists among Parent's children, so entries
                // added earlier by AddWithData or AddAlias are kept.
                var Children = Directory.GetFileSystemEntries(Path, "*");
                foreach (var Child in Children) {
                    var ChildFile = new FileInfo(Child);
                    if (Parent.Children.Any(C => C.KeyName == ChildFile.Name)) {
                        continue; // already added (.DS_Store, Applications alias)
                    }
                    // Symbolic links become files even when they point to a directory, so they are
                    // not recursed into.
                    if (ChildFile.IsDirectory() && !ChildFile.IsSymbolic()) {
                        Node = new CatalogFolder(Parent);
                    }
                    else {
                        Node = new CatalogFile(Parent);
                    }

                    Node.Name = ChildFile.Name;
                    Node.Path = ChildFile.FullName;
                    // Name must be set before SetAliasAttributes, which reads it to decide
                    // invisibility. The link target is stored as UTF-8 data in place of file
                    // contents.
                    if (ChildFile.IsSymbolic()) {
                        ((CatalogFile)Node).SetAliasAttributes();
                        ((CatalogFile)Node).Data = Encoding.UTF8.GetBytes(ChildFile.LinkPath());
                    }
                    else {
                        Node.SyncAttributesFromFileSystem(Node.Path);
                    }

                    Progress.Report(AsyncStatusType.Busy, "Adding " + (ChildFile.IsDirectory() ? "folder" : "file"), new OrderedDictionary<string, object> {
                        { "sourcePath", File.FullName },
                        { "targetPath", Node.RelativePath }
                    });

                    // Only real folders recurse, with the new node as the parent of their entries.
                    if (Node is CatalogFolder) {
                        Add(Node.Path, Node, Progress);
                    }
                }
            }
            // Add File
            else {
                // The file's contents are not read here. CatalogFile.Write(Stream) streams them
                // from Path later.
                Node = new CatalogFile(Parent);
                Node.Name = File.Name;
                Node.Path = File.FullName;

                Progress.Report(AsyncStatusType.Busy, "Adding file", new OrderedDictionary<string, object> {
                    { "sourcePath", File.FullName },
                    { "targetPath", Node.RelativePath }
                });

                Node.SyncAttributesFromFileSystem(Node.Path);
            }
        }

        /// <summary>
        /// Creates a file whose contents come from the Data buffer instead of a path on disk.
        /// </summary>
        public void AddWithData(string Name, byte[] Data, CatalogFileOrFolder Parent = null) {
            if (Parent == null) {
                Parent = Root;
            }

            var File = new CatalogFile(Parent);
            // Assigning KeyName directly bypasses the Name setter, so a leading underscore is kept
            // as given.
            File.KeyName = Name;
            File.Data = Data;
        }

        public void AddAlias(string Name, string AliasPath, CatalogFileOrFolder Parent = null) {
            if (Parent == null) {
                Parent = Root;
            }

            var Alias = new CatalogFile(Parent) { KeyName = Name };
            // Runs after KeyName is set because SetAliasAttributes checks whether the name starts
            // with a dot.
            Alias.SetAliasAttributes();

            Alias.Data = Encoding.UTF8.GetBytes(AliasPath);
        }
        /// <summary>
        /// Numbers a node's children in GetChildren order, adds them to the catalog and appends a
        /// thread record for each, then recurses. All siblings get IDs before any grandchild is
        /// processed, so each grandchild's KeyID, which is its parent's ID, is already final when
        /// its thread is created.
        /// </summary>
        public void UpdateNode(CatalogFileOrFolder Node) {
            var Records = new List<CatalogThread>();

            foreach (var Child in Node.GetChildren()) {
                Child.ID = NextCatalogID;
                NextCatalogID++;

                if (this.Records.Contains(Child) == false) {
                    this.Records.Add(Child);
                }

                Records.Add(Child.CreateThread());
            }

            // Threads are appended to the catalog after every sibling has its ID, so each thread
            // carries both the child's ID and the parent's ID.
            foreach (var Child in Node.GetChildren()) {
                this.Records.Add(Child.CreateThread());
            }

            // Recursively add children
            foreach (var Child in Node.GetChildren()) {
                UpdateNode(Child);
            }
        }

        /// <summary>
        /// Root gets the fixed root-folder ID and numbering restarts, so children receive
        /// consecutive IDs one level at a time. For example, Root's two children get the first user
        /// ID and the next one, and their own children follow.
        /// </summary>
        public void Update() {
            Root.ID = (uint)CATALOG_ID.RootFolder;
            NextCatalogID = (uint)CATALOG_ID.FirstUserCatalogNode;

            // Clearing Records drops everything read earlier, including threads, and the catalog
            // is rebuilt entirely from the Root tree.
            Records.Clear();
            if (Records.Contains(Root) == false) {
                Records.Add(Root);
            }

            // Root's thread takes KeyID from Root's ID and ParentID from Root's key, which is the
            // root-parent ID while Root has no parent.
            Records.Add(Root.CreateThread());
            UpdateNode(Root);
        }

        /// <summary>
        /// Sets the trace indent width to two spaces and prints the tree from Root.
        /// </summary>
        public void Print() {
            Trace.WriteLine("Catalog:");
            Trace.IndentSize = 2;

            PrintNode(Root, 0);
        }
        /// <summary>
        /// A folder prints its own line and then its children one indent level deeper. A file
        /// prints a single line.
        /// </summary>
        public void PrintNode(CatalogFileOrFolder Node, int Depth = 0) {
            if (Node is CatalogFolder) {
                (Node as CatalogFolder).Print();

                var Old = Trace.IndentSize;
                Trace.Indent();

                foreach (var Child in Node.GetChildren()) {
                    PrintNode(Child, Depth + 1);
                }

                Trace.Unindent();
                if (Depth == 0) {
                    Trace.IndentSize = Old;
                }
            }
            else if (Node is CatalogFile) {
                (Node as CatalogFile).Print();
            }
        }
    }
}
