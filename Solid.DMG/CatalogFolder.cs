/*
 * Represents a folder entry of the catalog: it wraps the on-disk folder record and keeps the item
 * ID in that header. New folders default to the current UTC dates and owner read, write, execute
 * plus directory mode bits. Write refreshes the child count and the custom-icon flag from the
 * in-memory Children before writing the header big-endian. Read parses only the header; children
 * are attached separately through their Parent.
 */
using System.Diagnostics;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.DMG {
    public class CatalogFolder : CatalogFileOrFolder {
        public CATALOG_FOLDER_RECORD Header;

        public bool IsPrivateData {
            get {
                if (Name == "HFS+ Private Data") {
                    return true;
                }
                return false;
            }
        }
        public bool IsPrivateDirectoryData {
            get {
                if (Name == ".HFS+ Private Directory Data") {
                    return true;
                }
                return false;
            }
        }

        public override uint ID {
            get {
                return Header.ID;
            }
            set {
                Header.ID = value;
            }
        }

        public CatalogFolder() {
            Type = CATALOG_RECORD_TYPE.Folder;

            // Defaults
            Header.CreateDate = HfsVolume.ToHfsPlusTime(System.DateTime.UtcNow);
            Header.ModifyDate = HfsVolume.ToHfsPlusTime(System.DateTime.UtcNow);
            Header.AccessDate = HfsVolume.ToHfsPlusTime(System.DateTime.UtcNow);

            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerWrite;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerExecute;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.Directory;
        }
        public CatalogFolder(CatalogFileOrFolder Parent) : this() {
            this.Parent = Parent;
        }
        /// <summary>
        /// Goes through the Name setter, so a leading underscore becomes a dot.
        /// </summary>
        public CatalogFolder(string Name) : this() {
            this.Name = Name;
        }
        public CatalogFolder(BinaryReader Reader) : this() {
            Read(Reader);
        }

        public void Read(BinaryReader Reader) {
            Header = Reader.ReadStruct<CATALOG_FOLDER_RECORD>(Common.Endianness.Big);
        }
        /// <summary>
        /// Valence counts direct children only, files and folders alike.
        /// </summary>
        public void Write(BinaryWriter Writer) {
            // Update Header fields
            Header.Valence = (uint)Children.Count;

            foreach (var Child in Children) {
                // Any child whose name ends in VolumeIcon.icns, such as ".VolumeIcon.icns", marks
                // the folder as having a custom icon. The flag is only ever set here, never
                // cleared.
                if (Child.Name.EndsWith("VolumeIcon.icns")) {
                    Header.FolderInfo.FinderFlags |= FINDER_FLAGS.HasCustomIcon;
                }
            }

            Writer.WriteStruct(Header, Common.Endianness.Big);
        }

        public void SyncAttributesToFileSystem(DirectoryInfo Dir) {
            Dir.CreationTimeUtc = HfsVolume.FromHfsPlusTime(Header.CreateDate);
            Dir.LastWriteTimeUtc = HfsVolume.FromHfsPlusTime(Header.ModifyDate);
            Dir.LastAccessTimeUtc = HfsVolume.FromHfsPlusTime(Header.AccessDate);
        }
        /// <summary>
        /// Visibility and mode bits are ORed into the header, in the same way CatalogFile does for
        /// files.
        /// </summary>
        public void SyncAttributesFromFileSystem(DirectoryInfo Dir) {
            Header.CreateDate = HfsVolume.ToHfsPlusTime(Dir.CreationTimeUtc);
            Header.ModifyDate = HfsVolume.ToHfsPlusTime(Dir.LastWriteTimeUtc);
            Header.AccessDate = HfsVolume.ToHfsPlusTime(Dir.LastAccessTimeUtc);

            if (Dir.IsVisible() == false || Dir.Name.StartsWith(".")) {
                Header.FolderInfo.FinderFlags |= FINDER_FLAGS.IsInvisible;
            }

            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerRead;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerWrite;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.OwnerExecute;
            Header.Permissions.FileMode |= HFSPLUS_FILEMODE_FLAGS.Directory;
        }
        public override void SyncAttributesToFileSystem(string Path) {
            var Dir = new DirectoryInfo(Path);
            SyncAttributesToFileSystem(Dir);
        }
        public override void SyncAttributesFromFileSystem(string Path) {
            var Dir = new DirectoryInfo(Path);
            SyncAttributesFromFileSystem(Dir);
        }

        public override void Print() {
            Trace.WriteLine($"{ID} - {KeyID} - {Name}");
        }
    }
}
