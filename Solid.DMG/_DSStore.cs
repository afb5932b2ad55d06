/*
 * Models a store of named records. Each DSRecord pairs a name and a four-character ID with one
 * typed value, and the DSRecordDataBase subclasses read and write each value kind in big-endian
 * form, selected by a four-character type code. DSStore keeps all records in a BuddyAllocator and
 * loads or saves the whole store through it. Its properties and Get/Set methods expose view
 * settings on the "." entry or on a named entry. Most settings are first built into byte blobs in
 * a MemoryStream and then stored by ID. Getters return null or a default when the record is
 * absent.
 */
using Solid.Common.Extensions;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System;

namespace Solid.DMG
{
    public abstract class DSRecordDataBase
    {
        public DS_DATA_TYPE Type;

        public abstract void Read(BinaryReader Reader);

        public abstract void Write(BinaryWriter Writer);

        /// <summary>
        /// Lower-cases the type code and maps it to a new, empty value object, so "BLOB" and "blob"
        /// both give a DSRecordDataBlob. A code missing from the table throws KeyNotFoundException
        /// from the dictionary indexer.
        /// </summary>
        public static DSRecordDataBase CreateFromType(string Type)
        {
            Dictionary<string, Func<DSRecordDataBase>> RecordCreators = new Dictionary<string, Func<DSRecordDataBase>>()
            {
                { "long", () => new DSRecordDataUInt32() },
                { "shor", () => new DSRecordDataUInt16() },
                { "bool", () => new DSRecordDataBool() },
                { "blob", () => new DSRecordDataBlob() },
                { "type", () => new DSRecordDataType() },
                { "ustr", () => new DSRecordDataUnicodeString() },
                { "comp", () => new DSRecordDataUInt64() },
                { "dutc", () => new DSRecordDataDateTimeUTC() }
            };

            return RecordCreators[Type.ToLower()]();
        }
    }

    /// <summary>
    /// Typed holder shared by every value kind. Value is what Read fills and what Write emits.
    /// </summary>
    public abstract class DSRecordData<T> : DSRecordDataBase
    {
        public T Value;
    }

    public class DSRecordDataUInt32 : DSRecordData<UInt32>
    {
        public DSRecordDataUInt32()
        {
            Type = DS_DATA_TYPE.Long;
        }

        public DSRecordDataUInt32(UInt32 Long)
            : this()
        {
            Value = Long;
        }

        public DSRecordDataUInt32(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            Value = Reader.ReadUInt32BE();
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt32BE(Value);
        }
    }

    public class DSRecordDataUInt16 : DSRecordData<UInt16>
    {
        public DSRecordDataUInt16()
        {
            Type = DS_DATA_TYPE.Shor;
        }

        public DSRecordDataUInt16(UInt16 Short)
            : this()
        {
            Value = Short;
        }

        public DSRecordDataUInt16(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            // The short takes a full 32-bit field on disk. Reading keeps only the low 16 bits, so
            // 0x00010005 reads as 5, and Write widens the value back to 32 bits.
            Value = (UInt16)Reader.ReadUInt32BE();
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt32BE(Value);
        }
    }

    public class DSRecordDataBool : DSRecordData<bool>
    {
        public DSRecordDataBool()
        {
            Type = DS_DATA_TYPE.Bool;
        }

        public DSRecordDataBool(bool Bool)
            : this()
        {
            Value = Bool;
        }

        public DSRecordDataBool(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            // Only a byte of exactly 1 reads as true, so 2 or 255 read as false. Write emits a
            // single byte, 1 or 0.
            Value = Reader.ReadByte() == 1;
        }

        public override void Write(BinaryWriter Writer)
        {
            byte[] ToWrite = new byte[] { Value ? (byte)1 : (byte)0 };
            Writer.Write(ToWrite, 0, ToWrite.Length);
        }
    }

    public class DSRecordDataBlob : DSRecordData<byte[]>
    {
        public DSRecordDataBlob()
        {
            Type = DS_DATA_TYPE.Blob;
        }

        public DSRecordDataBlob(byte[] Blob)
            : this()
        {
            Value = Blob;
        }

        public DSRecordDataBlob(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            // The layout is a 32-bit big-endian byte count followed by that many raw bytes.
            // ReadBytes returns fewer bytes if the stream ends early.
            int Length = Reader.ReadInt32BE();
            Value = Reader.ReadBytes(Length);
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteInt32BE(Value.Length);
            Writer.Write(Value, 0, Value.Length);
        }
    }

    public class DSRecordDataType : DSRecordData<DS_DATA_TYPE>
    {
        public DSRecordDataType()
        {
            Type = DS_DATA_TYPE.Type;
        }

        public DSRecordDataType(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            // The value is stored as its four-character description code and mapped back to the
            // enum.
            string Description = Reader.ReadStringUTF8(4);

            Value = Description.FromDescriptionString<DS_DATA_TYPE>();
        }

        public override void Write(BinaryWriter Writer)
        {
            // Descriptions longer than 4 characters are cut so the field width matches what Read
            // consumes.
            string Description = Value.ToDescriptionString();
            Writer.WriteStringUTF8(Description.Truncate(4));
        }
    }

    public class DSRecordDataUInt64 : DSRecordData<UInt64>
    {
        public DSRecordDataUInt64()
        {
            Type = DS_DATA_TYPE.Comp;
        }

        public DSRecordDataUInt64(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            Value = Reader.ReadUInt64BE();
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt64BE(Value);
        }
    }

    /// <summary>
    /// Same 8-byte big-endian layout as DSRecordDataUInt64; only the type code differs. The raw
    /// number is kept without conversion to DateTime.
    /// </summary>
    public class DSRecordDataDateTimeUTC : DSRecordData<UInt64>
    {
        public DSRecordDataDateTimeUTC()
        {
            Type = DS_DATA_TYPE.Dutc;
        }

        public DSRecordDataDateTimeUTC(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            Value = Reader.ReadUInt64BE();
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt64BE(Value);
        }
    }

    public class DSRecordDataUnicodeString : DSRecordData<string>
    {
        public DSRecordDataUnicodeString()
        {
            Type = DS_DATA_TYPE.Ustr;
        }

        public DSRecordDataUnicodeString(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public override void Read(BinaryReader Reader)
        {
            // The prefix counts characters, not bytes: Write emits Value.Length, the number of
            // UTF-16 code units.
            int Length = Reader.ReadInt32BE();
            Value = Reader.ReadStringUnicodeBE(Length);
        }

        public override void Write(BinaryWriter Writer)
        {
            Writer.WriteInt32BE(Value.Length);
            Writer.WriteStringUnicodeBE(Value);
        }
    }

    /// <summary>
    /// One store entry. Name identifies the item, ID names the four-character property, and Data
    /// holds one DSRecordDataBase value typed as Object.
    /// </summary>
    public class DSRecord
    {
        public string Name;
        public string ID;
        public Object Data;

        /// <summary>
        /// Leaves Data null, so a DSRecordDataBase must be assigned before Write.
        /// </summary>
        public DSRecord(string Name, string ID)
        {
            this.Name = Name;
            this.ID = ID;
        }

        public DSRecord(BinaryReader Reader)
        {
            Read(Reader);
        }

        /// <summary>
        /// The field order is: name length, big-endian Unicode name, four-character ID,
        /// four-character type code, then the value in the layout of the type that code selects.
        /// </summary>
        public void Read(BinaryReader Reader)
        {
            int NameLength = Reader.ReadInt32BE();
            Name = Reader.ReadStringUnicodeBE(NameLength);
            ID = Reader.ReadStringUTF8(4);
            string TypeDescription = Reader.ReadStringUTF8(4);
            Data = DSRecordDataBase.CreateFromType(TypeDescription);
            (Data as DSRecordDataBase).Read(Reader);
        }

        public void Write(BinaryWriter Writer)
        {
            Writer.WriteInt32BE(Name.Length);
            Writer.WriteStringUnicodeBE(Name);
            // The ID is cut to 4 characters so the field stays fixed-width; a shorter ID is
            // written as it is.
            Writer.WriteStringUTF8(ID.Truncate(4));

            DSRecordDataBase RecordData = Data as DSRecordDataBase;
            string TypeDesc = RecordData.Type.ToDescriptionString();
            // Keeps the last four characters of the description, so "abcdefg" would give "defg". A
            // description of 4 or fewer characters is kept whole.
            char[] TypeChars = TypeDesc.Skip(TypeDesc.Length - 4).Take(4).ToArray();

            // BinaryWriter.Write(char[]) encodes with the writer's encoding, which is UTF-8 unless
            // the writer was built with another one.
            Writer.Write(TypeChars);

            RecordData.Write(Writer);
        }
    }

    public class DSStore
    {
        /// <summary>
        /// Holds every record. All properties and Get/Set methods go through it, and Read replaces
        /// it wholesale.
        /// </summary>
        private BuddyAllocator BuddyAlloc;

        public DSStore()
        {
            // Each property setter below stores a record on the "." entry of this fresh allocator
            // through GetOrCreate, so a new store already holds these values.
            BuddyAlloc = new BuddyAllocator();
            BackgroundType = FinderBackgroundType.Default;
            UseIconViewOptions = true;
            SidebarWidth = 240;
            IconFontSize = 12;
            IconViewOptions = new FinderIconViewOptions()
            {
                Size = 32,
                KeepArrangedBy = FinderKeepArrangedBy.None,
                LabelPosition = FinderIconLabelPosition.Bottom
            };
        }

        public DSStore(string Path)
            : this()
        {
            // Open replaces the allocator that this() built, so the defaults set there are dropped
            // and only the file's records remain.
            Open(Path);
        }

        public void Open(string Path)
        {
            using (FileStream Stream = File.OpenRead(Path))
            {
                using (BinaryReader Reader = new BinaryReader(Stream))
                {
                    Read(Reader);
                }
            }
        }

        public void Save(string Path)
        {
            // File.Create truncates an existing file, and the whole allocator is written again.
            using (FileStream Stream = File.Create(Path))
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    Write(Writer);
                }
            }
        }

        public void Read(BinaryReader Reader)
        {
            BuddyAlloc = new BuddyAllocator(Reader);
        }

        public void Write(BinaryWriter Writer)
        {
            BuddyAlloc.Write(Writer);
        }

        public FinderBackgroundType BackgroundType
        {
            get
            {
                return GetBackgroundType(".");
            }
            set
            {
                SetBackgroundType(".", value);
            }
        }

        /// <summary>
        /// Nullable so that a missing record reads as null. The setters here and below need a
        /// non-null value, because they pass value.Value.
        /// </summary>
        public UInt32? SidebarWidth
        {
            get
            {
                return BuddyAlloc.GetRecordDataLongByID(".", "fwsw");
            }
            set
            {
                BuddyAlloc.GetOrCreateDataLongByID(".", "fwsw", value.Value);
            }
        }

        public UInt16? FinderHeight
        {
            get
            {
                return BuddyAlloc.GetRecordDataShortByID(".", "fwvh");
            }
            set
            {
                BuddyAlloc.GetOrCreateDataShortByID(".", "fwvh", value.Value);
            }
        }

        public UInt16? IconFontSize
        {
            get
            {
                return BuddyAlloc.GetRecordDataShortByID(".", "icvt");
            }
            set
            {
                BuddyAlloc.GetOrCreateDataShortByID(".", "icvt", value.Value);
            }
        }

        public UInt16? ListViewTextSize
        {
            get
            {
                return BuddyAlloc.GetRecordDataShortByID(".", "lsvt");
            }
            set
            {
                BuddyAlloc.GetOrCreateDataShortByID(".", "lsvt", value.Value);
            }
        }

        public bool? UseIconViewOptions
        {
            get
            {
                return BuddyAlloc.GetRecordDataBoolByID(".", "ICVO");
            }
            set
            {
                BuddyAlloc.GetOrCreateDataBoolByID(".", "ICVO", value.Value);
            }
        }

        public FinderIconViewOptions IconViewOptions
        {
            get
            {
                return GetIconViewOptions(".");
            }
            set
            {
                SetIconViewOptions(".", value);
            }
        }

        /// <summary>
        /// Read-only. Positions are written with SetIconPosition, which stores them under the
        /// position's own Path rather than ".".
        /// </summary>
        public FinderIconPosition IconPosition
        {
            get
            {
                return GetIconPosition(".");
            }
        }

        /// <summary>
        /// Returns Default when there is no "BKGD" blob. Otherwise its first four bytes are decoded
        /// as UTF-8 and mapped to the enum by description code.
        /// </summary>
        public FinderBackgroundType GetBackgroundType(string Name)
        {
            byte[] Blob = BuddyAlloc.GetRecordDataBlobByID(Name, "BKGD");

            if (Blob == null)
            {
                return FinderBackgroundType.Default;
            }

            return Encoding.UTF8.GetString(Blob.Take(4).ToArray()).FromDescriptionString<FinderBackgroundType>();
        }

        /// <summary>
        /// Builds the "BKGD" blob from the type's code; for Picture it adds the current "pict" blob
        /// length and a 32-bit zero. Picture therefore needs a "pict" blob already stored for Name,
        /// which is why SetBackgroundImageAlias saves the alias first.
        /// </summary>
        public void SetBackgroundType(string Name, FinderBackgroundType Type)
        {
            byte[] Blob = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    Writer.WriteStringUTF8(Type.ToDescriptionString());

                    if (Type == FinderBackgroundType.Picture)
                    {
                        byte[] Data = BuddyAlloc.GetRecordDataBlobByID(Name, "pict");
                        Writer.WriteInt32BE(Data.Length);
                        Writer.WriteInt32BE(0);
                    }

                    Blob = Stream.ToArray();
                }
            }

            BuddyAlloc.GetOrCreateDataBlobByID(Name, "BKGD", Blob);
        }

        /// <summary>
        /// Writes the solid-color code followed by three raw bytes in red, green, blue order. This
        /// replaces whatever background type "BKGD" held before.
        /// </summary>
        public void SetBackgroundColor(string Name, byte Red, byte Green, byte Blue)
        {
            byte[] Blob = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    FinderBackgroundType Type = FinderBackgroundType.SolidColor;
                    Writer.WriteStringUTF8(Type.ToDescriptionString());
                    Writer.Write(Red);
                    Writer.Write(Green);
                    Writer.Write(Blue);

                    Blob = Stream.ToArray();
                }
            }

            BuddyAlloc.GetOrCreateDataBlobByID(Name, "BKGD", Blob);
        }

        /// <summary>
        /// Layout of the "fwi0" blob: the rect as four big-endian UInt16 values (top, left, bottom,
        /// right), the view's description code, then four zero bytes.
        /// </summary>
        public void SetFinderWindowView(string Name, FinderWindowRect Rect, FinderIconView IconView)
        {
            byte[] Blob = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    Rect.Write(Writer);
                    Writer.WriteStringUTF8(IconView.ToDescriptionString());
                    Writer.WriteInt32BE(0);

                    Blob = Stream.ToArray();
                }
            }

            BuddyAlloc.GetOrCreateDataBlobByID(Name, "fwi0", Blob);
        }

        /// <summary>
        /// Returns null both when "icvo" is missing and when its first four bytes are not "icv4".
        /// Only that variant is parsed, starting from the bytes after the tag.
        /// </summary>
        public FinderIconViewOptions GetIconViewOptions(string Name)
        {
            byte[] Blob = BuddyAlloc.GetRecordDataBlobByID(Name, "icvo");

            if (Blob == null)
            {
                return null;
            }

            using (MemoryStream Stream = new MemoryStream(Blob))
            {
                using (BinaryReader Reader = new BinaryReader(Stream))
                {
                    if (Reader.ReadStringUTF8(4) == "icv4")
                    {
                        return new FinderIconViewOptions(Reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the "icv4" tag, then the options, then a fixed tail of four 32-bit values and one
        /// 16-bit value that is the same on every call.
        /// </summary>
        public void SetIconViewOptions(string Name, FinderIconViewOptions Options)
        {
            byte[] Blob = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    Writer.WriteStringUTF8("icv4");
                    Options.Write(Writer);

                    Writer.WriteUInt32BE(0);
                    Writer.WriteUInt32BE(256);
                    Writer.WriteUInt32BE(0);
                    Writer.WriteUInt32BE(128);
                    Writer.WriteUInt16BE(0);

                    Blob = Stream.ToArray();
                }
            }

            BuddyAlloc.GetOrCreateDataBlobByID(Name, "icvo", Blob);
        }

        /// <summary>
        /// The blob yields only the two centers. Path stays null, because the entry's name is not
        /// stored inside the blob.
        /// </summary>
        public FinderIconPosition GetIconPosition(string Name)
        {
            byte[] Blob = BuddyAlloc.GetRecordDataBlobByID(Name, "Iloc");

            if (Blob == null)
            {
                return null;
            }

            using (MemoryStream Stream = new MemoryStream(Blob))
            {
                using (BinaryReader Reader = new BinaryReader(Stream))
                {
                    return new FinderIconPosition(Reader);
                }
            }
        }

        /// <summary>
        /// IconPosition.Path names the entry the blob is stored under, so it must be set, as Parse
        /// does when given a third field. The blob is the two 32-bit centers followed by
        /// WriteAlign(16). UseIconViewOptions is also set on "." by this call.
        /// </summary>
        public void SetIconPosition(FinderIconPosition IconPosition)
        {
            byte[] Blob = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    IconPosition.Write(Writer);
                    Writer.WriteAlign(16);

                    Blob = Stream.ToArray();
                }
            }

            UseIconViewOptions = true;

            BuddyAlloc.GetOrCreateDataBlobByID(IconPosition.Path, "Iloc", Blob);
        }

        /// <summary>
        /// Returns null when there is no "pict" blob; otherwise the whole blob is parsed as an
        /// AliasFile.
        /// </summary>
        public AliasFile GetBackgroundImageAlias(string Name)
        {
            AliasFile Alias = null;
            byte[] BlobAlias = BuddyAlloc.GetRecordDataBlobByID(Name, "pict");

            if (BlobAlias == null)
            {
                return Alias;
            }

            using (MemoryStream Stream = new MemoryStream(BlobAlias))
            {
                using (BinaryReader Reader = new BinaryReader(Stream))
                {
                    Alias = new AliasFile(Reader);
                }
            }

            return Alias;
        }

        /// <summary>
        /// Builds a file alias from the volume name and a path relative to it. Size is set here and
        /// computed again before the alias is written.
        /// </summary>
        public void SetBackgroundImage(string Name, string VolumeName, string RelativePath)
        {
            AliasFile Alias = new AliasFile();
            Alias.Type = AliasType.File;
            Alias.RelativePath = RelativePath;
            Alias.VolumeName = VolumeName;
            Alias.Size = Alias.CalculateSize();

            SetBackgroundImageAlias(Name, Alias);
        }

        public void SetBackgroundImageAlias(string Name, AliasFile Alias)
        {
            byte[] BlobAlias = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream))
                {
                    // Size is recomputed before Write so the serialized size matches the current
                    // fields, even if the caller changed them.
                    Alias.Size = Alias.CalculateSize();
                    Alias.Write(Writer);

                    BlobAlias = Stream.ToArray();
                }
            }

            // The "pict" blob is stored before the background type is set, because
            // SetBackgroundType(Picture) reads its length. The type is set through the property,
            // which targets the "." entry.
            BuddyAlloc.GetOrCreateDataBlobByID(Name, "pict", BlobAlias);
            BackgroundType = FinderBackgroundType.Picture;
        }
    }
}
