/*
 * Represents a file entry of the catalog: it wraps the on-disk file record, stores the item ID
 * inside that header, and supplies the file contents. Read and Write move the header as a
 * big-endian struct; the record-type word in front of it is handled by the catalog tree. The
 * contents come from the in-memory Data buffer when one is set, otherwise from the source file at
 * Path. The attribute helpers copy timestamps between the header and the file system and mark
 * hidden or alias entries through Finder and mode bits.
 */
using System;
using System.Diagnostics;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG {
    public class CatalogFile : CatalogFileOrFolder {
        public CATALOG_FILE_RECORD Header;

        /// <summary>
        /// When non-null, this buffer is the file's contents and Path is not read.
        /// </summary>
        public byte[] Data;
        public override uint ID {
            get {
                return Header.ID;
            }
            set {
                Header.ID = value;
            }
        }

        /// <summary>
        /// New files are flagged as having a thread record, which Update creates for each item.
        /// </summary>
        public CatalogFile() {
            Type = CATALOG_RECORD_TYPE.File;
            Header.Flags = CATALOG_FILE_FLAGS.ThreadExists;

            Header.DataFork = new HFSPLUS_FORK_DATA();
            Header.DataFork.Extents = new HFSPLUS_EXTENT_RECORD();
            // Eight descriptors per fork match the size of an HFS+ extent record, and the arrays
            // are non-null before any header is written.
            Header.DataFork.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];

            Header.ResourceFork = new HFSPLUS_FORK_DATA();
            Header.ResourceFork.Extents = new HFSPLUS_EXTENT_RECORD();
            Header.ResourceFork.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
        }
        public CatalogFile(CatalogFileOrFolder Parent) : this() {
            this.Parent = Parent;
        }
        public CatalogFile(BinaryReader Reader) : this() {
            Read(Reader);
        }

        public void Read(BinaryReader Reader) {
            Header = Reader.ReadStruct<CATALOG_FILE_RECORD>(Common.Endianness.Big);
        }
        public void Write(BinaryWriter Writer) {
            Writer.WriteStruct(Header, Common.Endianness.Big);
        }

        /// <summary>
        /// Data takes precedence over Path. Without Data, the file at Path is opened and copied
        /// into Out.
        /// </summary>
        public void Write(Stream Out) {
            if (Data != null) {
                Out.Write(Data, 0, Data.Length);
            }
            else {
                using (var FileStream = File.OpenRead(Path)) {
                    FileStream.CopyTo(Out);
                }
            }
        }

        public void SyncAttributesToFileSystem(FileInfo File) {
            File.CreationTimeUtc = HfsVolume.FromHfsPlusTime(Header.CreateDate);
            File.LastWriteTimeUtc = HfsVolume.FromHfsPlusTime(Header.ModifyDate);
            File.LastAccessTimeUtc = HfsVolume.FromHfsPlusTime(Header.AccessDate);
        }
        /// <summary>
        /// Timestamps are converted to HFS+ time. A hidden file or a name starting with a dot sets
        /// the invisible Finder flag. Flags are only ORed in, so bits already in the header are
        /// never cleared.
        /// </summary>
        public void SyncAttributesFromFileSystem(FileInfo File) {
            Header.CreateDate = HfsVolume.ToHfsPlusTime(File.CreationTimeUtc);
            Header.ModifyDate = HfsVolume.ToHfsPlusTime(File.LastWriteTimeUtc);
            Header.AccessDate = HfsVolume.ToHfsPlusTime(File.LastAccessTimeUtc);

            if (File.IsVisible() == false || File.Name.StartsWith(".")) {
                Header.FileInfo.FinderFlags |= FINDER_FLAGS.IsInvisible;
            }

            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerWrite;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerExecute;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.Regular;
        }
        public override void SyncAttributesToFileSystem(string Path) {
            var File = new FileInfo(Path);
            SyncAttributesToFileSystem(File);
        }
        public override void SyncAttributesFromFileSystem(string Path) {
            var File = new FileInfo(Path);
            SyncAttributesFromFileSystem(File);
        }

        /// <summary>
        /// All three dates are set to the current UTC time. Name must already be set, since it
        /// decides invisibility.
        /// </summary>
        public void SetAliasAttributes() {
            Header.CreateDate = HfsVolume.ToHfsPlusTime(DateTime.UtcNow);
            Header.ModifyDate = HfsVolume.ToHfsPlusTime(DateTime.UtcNow);
            Header.AccessDate = HfsVolume.ToHfsPlusTime(DateTime.UtcNow);

            Header.FileInfo.FinderFlags |= FINDER_FLAGS.IsAlias;
            if (Name.StartsWith(".")) {
                Header.FileInfo.FinderFlags |= FINDER_FLAGS.IsInvisible;
            }

            Header.FileInfo.FileCreator = 0x72686170;       // 'rhap'
            Header.FileInfo.FileType = 0x736C6E6B;          // 'slnk'
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerWrite;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerExecute;
            // The mode grants read, write and execute to the owner, and read and execute to the
            // group and others, with the symbolic-link type bit.
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.GroupRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.GroupExecute;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OtherRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OtherExecute;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.SymbolicLink;
        }

        /// <summary>
        /// Prints the item ID, the parent ID, the key name and the data fork's logical size.
        /// </summary>
        public override void Print() {
            Trace.WriteLine($"{ID} - {KeyID} - {KeyName} ({Header.DataFork.LogicalSize})");
        }
    }
}
