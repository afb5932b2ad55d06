using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.ELF;

/// <summary>
/// An ELF file (32 or 64 bit, little or big endian) to which non-allocated sections can be added.
/// Added sections, a new section-name table and a new section header table go at the end of the file,
/// so nothing that the loader maps moves.
/// </summary>
public class Elf
{
    private static readonly byte[] Magic = { 0x7F, (byte)'E', (byte)'L', (byte)'F' };
    private static readonly string[] Extensions = { ".so", ".elf", ".bin", ".out", ".o", ".ko", ".axf" };

    private byte[] data;
    private bool is64;
    private Endianness endianness;
    private ELF_HEADER_64 header;
    private List<ELF_SECTION_HEADER_64> sections = new List<ELF_SECTION_HEADER_64>();
    private byte[] names = Array.Empty<byte>();
    private readonly Dictionary<int, byte[]> added = new Dictionary<int, byte[]>();

    /// <summary>
    /// A listed extension, or a versioned shared-object name such as "libfoo.so.1", passes without
    /// opening the file. Path.GetExtension gives ".1" for that name. A name with no extension
    /// passes only if its first four bytes are the ELF magic.
    /// </summary>
    public static bool IsValidExtension(string path)
    {
        var name = Path.GetFileName(path);
        if (Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase) || name.Contains(".so."))
        {
            return true;
        }
        return Path.GetExtension(name) == string.Empty && IsValid(path);
    }

    /// <summary>
    /// Any I/O failure, or a file shorter than four bytes, counts as not ELF.
    /// </summary>
    public static bool IsValid(string path)
    {
        try
        {
            using (var stream = File.OpenRead(path))
            {
                var bytes = new byte[4];
                return stream.Read(bytes, 0, 4) == 4 && bytes.SequenceEqual(Magic);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Load(string path, IProgress<AsyncStatus> progress = null)
    {
        progress?.Report("Loading ELF", new Dictionary<string, object> { { "path", path } });

        data = File.ReadAllBytes(path);
        // 52 bytes is the ELF32 header size, the smaller of the two header sizes.
        if (data.Length < 52 || !data.Take(4).SequenceEqual(Magic))
        {
            throw new InvalidDataException($"{path} is not an ELF file");
        }
        // Byte 4 is the class (1 = 32-bit, 2 = 64-bit). Byte 5 is the data encoding (1 = little
        // endian, 2 = big endian).
        if ((data[4] != 1 && data[4] != 2) || (data[5] != 1 && data[5] != 2))
        {
            throw new InvalidDataException($"{path} has an unknown ELF class or data encoding");
        }
        is64 = data[4] == 2;
        endianness = data[5] == 1 ? Endianness.LittleEndian : Endianness.BigEndian;

        // The header struct starts after the 16-byte e_ident. A 32-bit header is widened so the
        // rest of the class works on one layout.
        header = is64 ? Read<ELF_HEADER_64>(16) : ToHeader64(Read<ELF_HEADER_32>(16));

        sections.Clear();
        added.Clear();
        names = Array.Empty<byte>();
        // A zero section-header offset means the file has no section table. Entries are stepped by
        // the entry size stored in the file, not by the struct size.
        for (var i = 0; header.SectionHeaderOffset != 0 && i < header.SectionHeaderCount; i++)
        {
            var offset = (int)header.SectionHeaderOffset + i * header.SectionHeaderEntrySize;
            sections.Add(is64 ? Read<ELF_SECTION_HEADER_64>(offset) : ToSection64(Read<ELF_SECTION_HEADER_32>(offset)));
        }
        // Index 0 means there is no section-name table, and names stays empty.
        if (header.SectionNameIndex != 0 && header.SectionNameIndex < sections.Count)
        {
            var table = sections[header.SectionNameIndex];
            names = data.Skip((int)table.FileOffset).Take((int)table.FileSize).ToArray();
        }
    }

    /// <summary>
    /// A section whose name already exists has its contents replaced. Otherwise a header is
    /// appended with no flags, so nothing gets loaded into memory. The data is held by reference
    /// and only laid out in Save.
    /// </summary>
    public void AddSection(string name, byte[] sectionData)
    {
        var index = sections.FindIndex(s => GetName(s.NameOffset) == name);
        if (index < 0)
        {
            // Section 0 must be the all-zero null entry, so an empty table gets one first.
            if (sections.Count == 0)
            {
                sections.Add(new ELF_SECTION_HEADER_64());
            }
            sections.Add(new ELF_SECTION_HEADER_64 { Type = ELF_SECTION_TYPE.ProgramData, Alignment = 1, NameOffset = AddName(name) });
            index = sections.Count - 1;
        }
        added[index] = sectionData;
    }

    /// <summary>
    /// The original bytes are copied unchanged. With nothing added, the output is identical to the
    /// input. Otherwise added data, the name table and a new header table are appended, and the old
    /// table is left in place unreferenced.
    /// </summary>
    public void Save(string path, IProgress<AsyncStatus> progress = null)
    {
        progress?.Report("Saving ELF", new Dictionary<string, object> { { "path", path }, { "sections", added.Count } });

        using (var stream = new MemoryStream())
        {
            stream.Write(data, 0, data.Length);

            if (added.Count > 0)
            {
                if (sections.Count == 0)
                {
                    sections.Add(new ELF_SECTION_HEADER_64());
                }
                if (header.SectionNameIndex == 0)
                {
                    // This runs before names is written below, so ".shstrtab" ends up inside the
                    // table it names.
                    sections.Add(new ELF_SECTION_HEADER_64 { Type = ELF_SECTION_TYPE.StringTable, Alignment = 1, NameOffset = AddName(".shstrtab") });
                    header.SectionNameIndex = (ushort)(sections.Count - 1);
                }

                foreach (var pair in added)
                {
                    var section = sections[pair.Key];
                    section.FileOffset = (ulong)stream.Position;
                    section.FileSize = (ulong)pair.Value.Length;
                    sections[pair.Key] = section;
                    stream.Write(pair.Value, 0, pair.Value.Length);
                }

                var table = sections[header.SectionNameIndex];
                table.FileOffset = (ulong)stream.Position;
                table.FileSize = (ulong)names.Length;
                sections[header.SectionNameIndex] = table;
                stream.Write(names, 0, names.Length);

                // Pads to 8 so the section header table starts aligned for its 64-bit fields.
                while (stream.Position % 8 != 0)
                {
                    stream.WriteByte(0);
                }

                header.SectionHeaderOffset = (ulong)stream.Position;
                header.SectionHeaderCount = (ushort)sections.Count;
                // 64 and 40 are the ELF64 and ELF32 section header sizes.
                header.SectionHeaderEntrySize = (ushort)(is64 ? 64 : 40);
                foreach (var section in sections)
                {
                    var bytes = is64 ? section.ToBytes(endianness) : ToSection32(section).ToBytes(endianness);
                    stream.Write(bytes, 0, bytes.Length);
                }

                // The file header is rewritten last because the table offset and count are known
                // only now. It goes at 16, after e_ident.
                stream.Position = 16;
                var headerBytes = is64 ? header.ToBytes(endianness) : ToHeader32(header).ToBytes(endianness);
                stream.Write(headerBytes, 0, headerBytes.Length);
            }

            File.WriteAllBytes(path, stream.ToArray());
        }
    }

    // ToStruct swaps the bytes it is given in place, so it gets a copy
    private T Read<T>(int offset) where T : struct
    {
        return data.Skip(offset).Take(System.Runtime.InteropServices.Marshal.SizeOf<T>()).ToArray().ToStruct<T>(endianness);
    }

    private string GetName(uint offset)
    {
        // An offset past the table gives null. A name with no terminator runs to the end of the
        // table.
        if (offset >= names.Length)
        {
            return null;
        }
        var end = Array.IndexOf(names, (byte)0, (int)offset);
        return Encoding.ASCII.GetString(names, (int)offset, (end < 0 ? names.Length : end) - (int)offset);
    }

    /// <summary>
    /// Byte 0 of a string table must be NUL so that offset 0 is the empty name. For example, on an
    /// empty table, AddName(".shstrtab") returns 1 and leaves 11 bytes, so the next name gets
    /// offset 11.
    /// </summary>
    private uint AddName(string name)
    {
        if (names.Length == 0)
        {
            names = new byte[1];
        }
        var offset = (uint)names.Length;
        names = names.Concat(Encoding.ASCII.GetBytes(name)).Concat(new byte[1]).ToArray();
        return offset;
    }

    private static ELF_HEADER_64 ToHeader64(ELF_HEADER_32 h) => new ELF_HEADER_64
    {
        Type = h.Type, Machine = h.Machine, Version = h.Version, Entry = h.Entry, ProgramHeaderOffset = h.ProgramHeaderOffset,
        SectionHeaderOffset = h.SectionHeaderOffset, Flags = h.Flags, HeaderSize = h.HeaderSize, ProgramHeaderEntrySize = h.ProgramHeaderEntrySize,
        ProgramHeaderCount = h.ProgramHeaderCount, SectionHeaderEntrySize = h.SectionHeaderEntrySize, SectionHeaderCount = h.SectionHeaderCount,
        SectionNameIndex = h.SectionNameIndex
    };

    /// <summary>
    /// These casts keep the low 32 bits, so a 32-bit file must stay under 4 GiB for its offsets to
    /// survive.
    /// </summary>
    private static ELF_HEADER_32 ToHeader32(ELF_HEADER_64 h) => new ELF_HEADER_32
    {
        Type = h.Type, Machine = h.Machine, Version = h.Version, Entry = (uint)h.Entry, ProgramHeaderOffset = (uint)h.ProgramHeaderOffset,
        SectionHeaderOffset = (uint)h.SectionHeaderOffset, Flags = h.Flags, HeaderSize = h.HeaderSize, ProgramHeaderEntrySize = h.ProgramHeaderEntrySize,
        ProgramHeaderCount = h.ProgramHeaderCount, SectionHeaderEntrySize = h.SectionHeaderEntrySize, SectionHeaderCount = h.SectionHeaderCount,
        SectionNameIndex = h.SectionNameIndex
    };

    private static ELF_SECTION_HEADER_64 ToSection64(ELF_SECTION_HEADER_32 s) => new ELF_SECTION_HEADER_64
    {
        NameOffset = s.NameOffset, Type = s.Type, Attributes = (ELF_SECTION_ATTRIBUTES_64)s.Attributes, VirtualAddress = s.VirtualAddress,
        FileOffset = s.FileOffset, FileSize = s.FileSize, Index = s.Index, ExtraInfo = s.ExtraInfo, Alignment = s.Alignment, EntrySize = s.EntrySize
    };

    private static ELF_SECTION_HEADER_32 ToSection32(ELF_SECTION_HEADER_64 s) => new ELF_SECTION_HEADER_32
    {
        NameOffset = s.NameOffset, Type = s.Type, Attributes = (ELF_SECTION_ATTRIBUTES)s.Attributes, VirtualAddress = (uint)s.VirtualAddress,
        FileOffset = (uint)s.FileOffset, FileSize = (uint)s.FileSize, Index = s.Index, ExtraInfo = s.ExtraInfo, Alignment = (uint)s.Alignment, EntrySize = (uint)s.EntrySize
    };
}
