/*
 * Models an alias record as a fixed 150-byte big-endian header followed by a list of typed extra
 * data entries. Read parses the header, then reads entries up to and including an EndOfList entry.
 * Write first rebuilds the file name, directory name, absolute path and mount point entries from
 * RelativePath and VolumeName, then writes the header and every entry sorted by type. The name,
 * path and directory ID properties are views over ExtraData through GetOrCreateExtraData. That
 * call adds an empty entry for any type not yet present, and such an entry is written as a type
 * with zero length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    /// <summary>
    /// Alias File Format
    ///
    /// https://en.wikipedia.org/wiki/Alias_(Mac_OS)
    /// </summary>
    public class AliasFile
    {

        /// <summary>
        /// One tagged entry. Data is null for a zero-length entry, which the GetExtraData methods
        /// treat as absent and answer with their default value.
        /// </summary>
        public class AliasExtraData
        {
            public AliasExtraDataType Type;
            public byte[] Data;

            public AliasExtraData (AliasExtraDataType Type)
            {
                this.Type = Type;
            }

            public AliasExtraData (AliasExtraDataType Type, byte[] Data)
            {
                this.Type = Type;
                this.Data = Data;
            }
        }

        /// <summary>
        /// Read from the first four header bytes and written back unchanged; 0 unless Read sets it.
        /// </summary>
        private int UserType;                                      //userType

        /// <summary>
        /// Written exactly as stored, since Write does not recompute it; it matches the record only
        /// if it was set, for example from CalculateSize, before writing.
        /// </summary>
        public ushort Size; //(Long header) Size in bytes, up to 65,535 bytes (includes all header information)
        private ushort Version; //(Long header) Version number. Mac OS 8.1 and newer create and recognize version 2. Versions 0 and 1 are considered legacy.
        public AliasType Type; // (Long header) Type of the target item. A value of 0 means a file; a value of 1 means a folder.

        /* File System Specific Data */
        public DateTime VolumeCreationDate; //HFS boot volume CreationDate
        public AliasVolumeType VolumeType; // (Long header) The disk type of the volume containing the target item.
        public uint FileNumber; //(Long header) The catalog node ID CNID of the item's parent folder in HFS and HFS+, or the document number of a directory node in MFS.
        public DateTime CreationDate;
        public ushort NlvlFrom; //(Long header) The depth of this alias's target with respect to the alias.
        public ushort NlvlTo; //(Long header) The depth of the alias with respect to the alias's target.
        public uint VolumeAttributes; //Indicators of volume attributes. The meaning of this field is defined by the Carbon file manager.
        private ushort VolumeFileSystemID; //Used by the Carbon file manager

        public List<AliasExtraData> ExtraData;

        /* Extra Data */
        private string FileName
        {
            // Stored as a UTF-16 big-endian entry; Write overwrites it with the last component of
            // RelativePath.
            get
            {
                return GetExtraDataUTF16BE(AliasExtraDataType.FileNameUTF16);
            }
            set
            {
                SetExtraDataUTF16BE(AliasExtraDataType.FileNameUTF16, value);
            }
        }

        /// <summary>
        /// Kept as a 4-byte big-endian entry rather than a field, so the constructor's assignment
        /// of 0 already creates that entry.
        /// </summary>
        public uint DirectoryID //APFS
        {
            get
            {
                return GetExtraDataUInt32BE(AliasExtraDataType.DirectoryIDs);
            }
            set
            {
                SetExtraDataUInt32BE(AliasExtraDataType.DirectoryIDs, value);
            }
        }

        private string DirectoryName
        {
            get
            {
                return GetExtraDataUTF8(AliasExtraDataType.DirectoryName);
            }
            set
            {
                // Normalises separators and strips slashes at both ends, so /Apps/Tools/ becomes
                // Apps/Tools. An empty result leaves any existing entry unchanged.
                var DirectoryPath = value.Replace("\\", "/").Trim('/');
                if (!string.IsNullOrEmpty(DirectoryPath))
                    SetExtraDataUTF8(AliasExtraDataType.DirectoryName, DirectoryPath);
            }
        }

        public string VolumeName
        {
            get
            {
                return GetExtraDataUTF16BE(AliasExtraDataType.VolumeNameUtf16);
            }
            set
            {
                SetExtraDataUTF16BE(AliasExtraDataType.VolumeNameUtf16, value);
            }
        }

        public string RelativePath
        {
            get
            {
                var VolumePath = GetExtraDataUTF8(AliasExtraDataType.VolumeRelativePath);
                // Expects at least one stored character, which the setter's leading slash
                // provides.
                return VolumePath.Substring(1, VolumePath.Length - 1); //Remove leading slash
            }
            set
            {
                // For example, Apps\Tool.app is stored as /Apps/Tool.app.
                var VolumePath = "/" + value.Replace("\\", "/");
                SetExtraDataUTF8(AliasExtraDataType.VolumeRelativePath, VolumePath);
            }
        }

        private string AbsolutePath
        {
            get
            {
                return GetExtraDataUTF8(AliasExtraDataType.AbsolutePath);
            }
            set
            {
                SetExtraDataUTF8(AliasExtraDataType.AbsolutePath, value);
            }
        }

        private string VolumeMountPoint
        {
            get
            {
                return GetExtraDataUTF8(AliasExtraDataType.VolumeMountPoint);
            }
            set
            {
                SetExtraDataUTF8(AliasExtraDataType.VolumeMountPoint, value);
            }
        }

        public AliasFile()
        {
            // ExtraData must exist before the DirectoryID assignment below, which stores into it.
            ExtraData = new List<AliasExtraData>();

            Version = 0x2; //Only version 2 is supported for writing
            Type = AliasType.File;
            VolumeCreationDate = DateTime.UtcNow;
            VolumeType = AliasVolumeType.OtherEjectableMedia;
            FileNumber = 0;
            DirectoryID = 0;
            NlvlFrom = 1;
            NlvlTo = 1;
            VolumeAttributes = 0x0100;
        }

        /// <summary>
        /// Read runs after the defaults are set, but it clears ExtraData, so the default entries do
        /// not survive.
        /// </summary>
        public AliasFile (BinaryReader Reader) : this()
        {
            Read(Reader);
        }

        /// <summary>
        /// Calculates the Alias Record Size
        /// </summary>
        /// <returns>Size in bytes</returns>
        public ushort CalculateSize()
        {
            // Serialises the whole record into memory and returns the byte count. Because this
            // runs Write, it also regenerates the derived extra data entries. A record over 65535
            // bytes wraps in the ushort cast.
            using (var S = new MemoryStream())
            {
                using (var W = new BinaryWriter(S))
                {
                    Write(W);
                    return (ushort)W.BaseStream.Position;
                }
            }
        }

        public void Read (BinaryReader Reader)
        {
            UserType = Reader.ReadInt32BE();
            Size = Reader.ReadUInt16BE();
            Version = Reader.ReadUInt16BE();
            this.Type = (AliasType) Reader.ReadUInt16BE();

            // The volume name is a length byte plus a 27-byte field, 28 bytes in all. It goes
            // through the VolumeName property and so lands in ExtraData.
            var VolumeNameLength = Reader.ReadByte();
            VolumeName = Reader.ReadStringUTF8(VolumeNameLength);
            Reader.ReadPadding((uint) (27 - VolumeNameLength));

            var VolDate = Reader.ReadUInt32BE();
            VolumeCreationDate = HfsVolume.FromHfsPlusTime(VolDate);

            // Write fills these two bytes with the characters H and +.
            Reader.ReadBytes(2); //Reserved

            VolumeType = (AliasVolumeType) Reader.ReadUInt16BE();
            DirectoryID = Reader.ReadUInt32BE();

            // The file name is a length byte plus a 63-byte field.
            var FileNameLength = Reader.ReadByte();
            FileName = Reader.ReadStringUTF8(FileNameLength);
            Reader.ReadPadding((uint) (63 - FileNameLength));

            FileNumber = Reader.ReadUInt32BE();

            var FileDate = Reader.ReadUInt32BE();
            CreationDate = HfsVolume.FromHfsPlusTime(FileDate);

            Reader.ReadBytes(8); //Reserved

            NlvlFrom = Reader.ReadUInt16BE();
            NlvlTo = Reader.ReadUInt16BE();
            VolumeAttributes = Reader.ReadUInt32BE();
            VolumeFileSystemID = Reader.ReadUInt16BE();
            Reader.ReadBytes(10); //Reserved

            // Clearing discards the VolumeName, DirectoryID and FileName entries just set from the
            // header. After Read, those properties reflect only the extra data entries that
            // follow.
            ExtraData.Clear();

            AliasExtraDataType Type;

            //Read extra data until EOL
            do
            {
                // Each entry is type, length, data, then one pad byte when the length is odd. A
                // zero length leaves Data null. The EndOfList entry itself is kept in the list,
                // which lets Write emit it again.
                Type = (AliasExtraDataType) Reader.ReadUInt16BE();
                var Length = Reader.ReadUInt16BE();

                byte[] Data = null;

                if (Length > 0)
                {
                    Data = Reader.ReadBytes(Length);
                }

                //Data is always 2-byte aligned
                if (Length % 2 == 1) Reader.ReadByte();

                var EDT = new AliasExtraData(Type, Data);

                ExtraData.Add(EDT);
            } while (Type != AliasExtraDataType.EndOfList);
        }

        public void Write (BinaryWriter Writer)
        {
            //Always write the EOL to retain record size
            GetOrCreateExtraData(AliasExtraDataType.EndOfList);

            //Update filename and absolute path extra data
            FileName = Path.GetFileName(RelativePath);
            // Example: VolumeName Vol and RelativePath Apps/Tool.app give FileName Tool.app,
            // DirectoryName Apps, mount point /Volumes/Vol, and AbsolutePath Vol:Apps: then a NUL
            // character then Tool.app. Nested directories become colon-separated, so A/B becomes
            // A:B.
            var Directory = Path.GetDirectoryName(RelativePath);
            var Absolute = VolumeName;

            if (!string.IsNullOrEmpty(Directory))
                Absolute += ":" + Directory.Replace(Path.DirectorySeparatorChar, '/').Replace("/", ":");

            Absolute += ":\0" + FileName;

            DirectoryName = Directory;
            AbsolutePath = Absolute;

            VolumeMountPoint = "/Volumes/" + VolumeName;

            /* Write Record */
            Writer.WriteInt32BE(UserType);
            Writer.WriteUInt16BE(Size);
            Writer.WriteUInt16BE(Version);
            Writer.WriteUInt16BE((ushort) Type);

            // Truncation keeps the length byte and padding within the 28-byte field; these fixed
            // widths keep the header at 150 bytes, matching Read.
            var TruncVolName = VolumeName.Truncate(27);
            Writer.Write((byte) TruncVolName.Length);
            Writer.WriteStringUTF8(TruncVolName);
            Writer.WritePadding((uint) (27 - TruncVolName.Length));

            Writer.WriteUInt32BE(HfsVolume.ToHfsPlusTime(VolumeCreationDate));

            // BinaryWriter encodes these two chars as two bytes, filling the slot Read skips as
            // reserved.
            Writer.Write(new [] { 'H', '+' });

            Writer.WriteUInt16BE((ushort) VolumeType);
            Writer.WriteUInt32BE(DirectoryID);

            // Same scheme as the volume name, with a 63-byte field.
            var TruncFileName = FileName.Truncate(63);
            Writer.Write((byte) TruncFileName.Length);
            Writer.WriteStringUTF8(TruncFileName);
            Writer.WritePadding((uint) (63 - TruncFileName.Length));

            Writer.WriteUInt32BE(FileNumber);
            Writer.WriteUInt32BE(HfsVolume.ToHfsPlusTime(CreationDate));

            Writer.Write(new byte[8]); //Reserved

            Writer.WriteUInt16BE(NlvlFrom);
            Writer.WriteUInt16BE(NlvlTo);
            Writer.WriteUInt32BE(VolumeAttributes);
            Writer.WriteUInt16BE(VolumeFileSystemID);
            Writer.Write(new byte[10]); //Reserved

            //Write extra data
            foreach (var EDT in ExtraData.OrderBy(E => E.Type))
            {
                // Entries are written in numeric type order, not insertion order. Read stops at
                // the first EndOfList it meets, so where that type sorts decides which entries are
                // read back.
                Writer.WriteUInt16BE((ushort) EDT.Type);

                var Length = 0;
                if (EDT.Data != null)
                {
                    Length = EDT.Data.Length;
                }

                Writer.WriteUInt16BE((ushort) Length);
                // Null Data writes only the type and a zero length. Otherwise the data follows,
                // plus a zero pad byte when its length is odd, mirroring Read.
                if (EDT.Data != null)
                {
                    Writer.Write(EDT.Data);
                    if (Length % 2 != 0) Writer.Write((byte) 0);
                }
            }
        }

        /// <summary>
        /// Returns the first entry of that type, adding an empty one if there is none. Every getter
        /// uses this, so reading a property can grow ExtraData.
        /// </summary>
        public AliasExtraData GetOrCreateExtraData (AliasExtraDataType Type)
        {
            var EDT = ExtraData.Find(K => K.Type == Type);

            if (EDT == null)
            {
                EDT = new AliasExtraData(Type);
                ExtraData.Add(EDT);
            }

            return EDT;
        }

        public void SetExtraDataUInt16BE(AliasExtraDataType Type, ushort Value)
        {
            GetOrCreateExtraData(Type).Data = Value.ToBE();
        }

        public void SetExtraDataUInt32BE(AliasExtraDataType Type, uint Value)
        {
            GetOrCreateExtraData(Type).Data = Value.ToBE();
        }

        public void SetExtraDataUTF8(AliasExtraDataType Type, string Value)
        {
            GetOrCreateExtraData(Type).Data = System.Text.Encoding.UTF8.GetBytes(Value);
        }

        /// <summary>
        /// The layout is a big-endian count of UTF-16 code units followed by the characters. For
        /// example, a 3-character name takes 2 + 6 = 8 bytes.
        /// </summary>
        public void SetExtraDataUTF16BE(AliasExtraDataType Type, string Value)
        {
            var EDT = GetOrCreateExtraData(Type);
            using (var MS = new MemoryStream())
            {
                using (var W = new BinaryWriter(MS))
                {
                    W.WriteUInt16BE((ushort) Value.Length);
                    W.WriteStringUnicodeBE(Value);
                }

                EDT.Data = MS.ToArray();
            }
        }

        public ushort GetExtraDataUInt16BE(AliasExtraDataType Type, ushort DefaultValue = 0)
        {
            var EDT = GetOrCreateExtraData(Type);
            if (EDT.Data == null) return DefaultValue;
            return EDT.Data.ReadUInt16BE(0);
        }

        public uint GetExtraDataUInt32BE(AliasExtraDataType Type, uint DefaultValue = 0)
        {
            var EDT = GetOrCreateExtraData(Type);
            if (EDT.Data == null) return DefaultValue;
            return EDT.Data.ReadUInt32BE(0);
        }

        public string GetExtraDataUTF8(AliasExtraDataType Type, string DefaultValue = "")
        {
            var EDT = GetOrCreateExtraData(Type);
            if (EDT.Data == null) return DefaultValue;
            return System.Text.Encoding.UTF8.GetString(EDT.Data);
        }

        /// <summary>
        /// Reverses SetExtraDataUTF16BE: reads the count, then that many characters.
        /// </summary>
        public string GetExtraDataUTF16BE(AliasExtraDataType Type, string DefaultValue = "")
        {
            var EDT = GetOrCreateExtraData(Type);
            if (EDT.Data == null) return DefaultValue;

            using (var MS = new MemoryStream(EDT.Data))
            {
                using (var R = new BinaryReader(MS))
                {
                    var StringLength = R.ReadUInt16BE();
                    return R.ReadStringUnicodeBE(StringLength);
                }
            }
        }

        /// <summary>
        /// Eight bytes in all: two zero bytes, the big-endian HFS+ timestamp, then two zero bytes.
        /// </summary>
        public void SetExtraDataDate(AliasExtraDataType Type, DateTime Date)
        {
            var EDT = GetOrCreateExtraData(Type);
            using (var MS = new MemoryStream())
            {
                using (var W = new BinaryWriter(MS))
                {
                    W.WriteUInt16BE(0x0);
                    W.WriteUInt32BE(HfsVolume.ToHfsPlusTime(Date));
                    W.WriteUInt16BE(0x0);
                }

                EDT.Data = MS.ToArray();
            }
        }
    }
}
