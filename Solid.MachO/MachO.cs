using System.Buffers.Binary;

using Solid.Common.Extensions;
using Solid.Common.Signing;

namespace Solid.MachO
{
    /// <summary>
    /// A thin (single architecture, little-endian) Mach-O image: load commands, and an embedded code signature
    /// that can be added or replaced at the end of __LINKEDIT.
    /// </summary>
    public class MachO
    {
        public const uint MH_MAGIC = 0xfeedface;
        public const uint MH_MAGIC_64 = 0xfeedfacf;
        public const uint MH_CIGAM = 0xcefaedfe;
        public const uint MH_CIGAM_64 = 0xcffaedfe;
        public const uint CPU_TYPE_ARM64 = 0x0100000c;

        public MACH_HEADER Header;
        public List<LoadCommand> Commands = new List<LoadCommand>();
        public CodeSignCommand CodeSign;

        private readonly CodeSignBlob.GetSpecialHashDelegate getSpecialHash;
        private byte[] data;
        private bool is64;
        private uint reserved;
        private bool signed;

        public MachO(byte[] data, CodeSignBlob.GetSpecialHashDelegate getSpecialHash = null)
        {
            this.getSpecialHash = getSpecialHash;
            Load(data);
        }

        // Nested resources are Mach-O files or bundles: anything that is not a bundle is taken as a Mach-O file
        public static bool IsValidExtension(string path)
        {
            return !AppBundle.IsValidExtension(path);
        }

        public static bool IsValid(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    return false;
                }
                using (var stream = File.OpenRead(path))
                {
                    var bytes = new byte[8];
                    if (stream.Read(bytes, 0, 8) < 8)
                    {
                        return false;
                    }
                    var magic = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
                    if (magic == MH_MAGIC || magic == MH_MAGIC_64 || magic == MH_CIGAM || magic == MH_CIGAM_64)
                    {
                        return true;
                    }
                    return Universal.IsFat(bytes);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Load(byte[] bytes)
        {
            data = bytes;

            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                Header = reader.ReadStruct<MACH_HEADER>();
                if (Header.Magic != MH_MAGIC && Header.Magic != MH_MAGIC_64)
                {
                    throw new InvalidDataException("Not a little-endian Mach-O image");
                }
                is64 = Header.Magic == MH_MAGIC_64;
                if (is64)
                {
                    reserved = reader.ReadUInt32();
                }

                for (var i = 0; i < Header.CommandCount; i++)
                {
                    var command = new LoadCommand();
                    command.Read(reader);

                    if (command.Header.Type == LOAD_COMMAND_TYPE.CODE_SIGNATURE)
                    {
                        var codeSign = new CodeSignCommand(command, getSpecialHash, GetCodeHashes);
                        reader.Peek(() => codeSign.ReadData(reader));
                        CodeSign = codeSign;
                        command = codeSign;
                    }
                    Commands.Add(command);
                }
            }
        }

        public void Sign(string identifier, AsymmetricSigner signer, byte[] entitlements)
        {
            var linkedit = FindSegment("__LINKEDIT") ?? throw new InvalidDataException("Mach-O image has no __LINKEDIT segment");
            var text = FindSegment("__TEXT");

            // A fresh signature, in place of any old one
            var codeSign = new CodeSignCommand(getSpecialHash, GetCodeHashes);
            codeSign.Blob.Signer = signer;
            codeSign.Blob.Identifier = identifier;
            codeSign.Blob.Entitlements = entitlements;

            if (CodeSign != null)
            {
                codeSign.Offset = CodeSign.Offset;
                Commands[Commands.IndexOf(CodeSign)] = codeSign;
            }
            else
            {
                var headerSize = is64 ? 32 : 28;
                if ((ulong)(headerSize + Header.CommandsSize + 16) > GetFirstSectionOffset())
                {
                    throw new InvalidDataException("No room in the Mach-O header for a code signature load command");
                }
                codeSign.Offset = (uint)((GetSegmentValue(linkedit, 2) + GetSegmentValue(linkedit, 3) + 15) & ~15UL);
                Commands.Add(codeSign);
                Header.CommandCount++;
                Header.CommandsSize += 16;
            }
            CodeSign = codeSign;

            if (text != null)
            {
                codeSign.Blob.execSegBase = GetSegmentValue(text, 2);
                codeSign.Blob.execSegLimit = GetSegmentValue(text, 3);
            }

            codeSign.InitializeCodeHashes(codeSign.Offset);
            var size = codeSign.Calculate();
            codeSign.Data = new byte[size];

            var pageSize = Header.CpuType == CPU_TYPE_ARM64 ? 0x4000UL : 0x1000UL;
            var fileSize = codeSign.Offset + size - GetSegmentValue(linkedit, 2);
            SetSegmentValue(linkedit, 3, fileSize);
            SetSegmentValue(linkedit, 1, Math.Max(GetSegmentValue(linkedit, 1), (fileSize + pageSize - 1) & ~(pageSize - 1)));

            signed = true;
        }

        public byte[] Save()
        {
            if (!signed)
            {
                return data;
            }

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.WriteStruct(Header);
                if (is64)
                {
                    writer.Write(reserved);
                }
                foreach (var command in Commands)
                {
                    command.Write(writer);
                }

                var position = (int)stream.Position;
                var end = (int)Math.Min(CodeSign.Offset, data.Length);
                writer.Write(data, position, end - position);
                stream.SetLength(CodeSign.Offset);

                CodeSign.WriteData(writer);

                return stream.ToArray();
            }
        }

        public void Verify()
        {
            CodeSign?.Blob.Verify();
        }

        // The page hashes of [0, codeLimit) of the stream (of this image when stream is null)
        public List<byte[]> GetCodeHashes(string algorithm, uint pageSize, long codeLimit, Stream codeStream)
        {
            var stream = codeStream ?? new MemoryStream(data);
            var hashes = new List<byte[]>();
            var buffer = new byte[pageSize];

            stream.Position = 0;
            for (long position = 0; position < codeLimit; position += pageSize)
            {
                var count = (int)Math.Min(pageSize, codeLimit - position);
                stream.ReadExactly(buffer, 0, count);
                hashes.Add(buffer.ToHash(algorithm, 0, count));
            }
            return hashes;
        }

        // cdhash: the SHA-256 of the code directory, cut to 20 bytes
        public byte[] GetCdHash()
        {
            return CodeSign?.Blob.FindCodeDirBlob(SecCodeSignatureHashType.SHA256)?.DataWithHeader.ToSHA256().Take(20).ToArray();
        }

        public string GetDesignatedRequirement()
        {
            return CodeSign?.Blob.GetRequirementsBlob(SecRequirementType.DesignatedRequirementType)?.Expression?.ToString();
        }

        private LoadCommand FindSegment(string name)
        {
            return Commands.FirstOrDefault(c => (c.Header.Type == LOAD_COMMAND_TYPE.SEGMENT || c.Header.Type == LOAD_COMMAND_TYPE.SEGMENT_64) &&
                System.Text.Encoding.ASCII.GetString(c.HeaderData, 0, 16).TrimEnd('\0') == name);
        }

        // Segment fields after the name: 0 vmaddr, 1 vmsize, 2 fileoff, 3 filesize
        private ulong GetSegmentValue(LoadCommand segment, int index)
        {
            return is64 ? BinaryPrimitives.ReadUInt64LittleEndian(segment.HeaderData.AsSpan(16 + index * 8))
                : BinaryPrimitives.ReadUInt32LittleEndian(segment.HeaderData.AsSpan(16 + index * 4));
        }

        private void SetSegmentValue(LoadCommand segment, int index, ulong value)
        {
            if (is64)
                BinaryPrimitives.WriteUInt64LittleEndian(segment.HeaderData.AsSpan(16 + index * 8), value);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(segment.HeaderData.AsSpan(16 + index * 4), (uint)value);
        }

        // The lowest file offset of any section: the load commands must end before it
        private ulong GetFirstSectionOffset()
        {
            ulong first = (ulong)data.Length;
            foreach (var segment in Commands.Where(c => c.Header.Type == LOAD_COMMAND_TYPE.SEGMENT || c.Header.Type == LOAD_COMMAND_TYPE.SEGMENT_64))
            {
                var sectionsStart = is64 ? 64 : 48;
                var sectionSize = is64 ? 80 : 68;
                var count = BinaryPrimitives.ReadUInt32LittleEndian(segment.HeaderData.AsSpan(is64 ? 56 : 40));
                for (var i = 0; i < count; i++)
                {
                    var offset = BinaryPrimitives.ReadUInt32LittleEndian(segment.HeaderData.AsSpan(sectionsStart + i * sectionSize + (is64 ? 48 : 40)));
                    if (offset != 0)
                    {
                        first = Math.Min(first, offset);
                    }
                }
            }
            return first;
        }
    }
}
