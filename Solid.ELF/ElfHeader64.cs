using System.Runtime.InteropServices;

namespace Solid.ELF;

// The ELF file header after e_ident (16 bytes)
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ELF_HEADER_64
{
    public ELF_TYPE Type;
    public ushort Machine;
    public uint Version;
    /// <summary>
    /// Entry and the two table offsets are 64-bit here. Everything else matches ELF_HEADER_32 in
    /// order.
    /// </summary>
    public ulong Entry;
    public ulong ProgramHeaderOffset;
    public ulong SectionHeaderOffset;
    public uint Flags;
    public ushort HeaderSize;
    public ushort ProgramHeaderEntrySize;
    public ushort ProgramHeaderCount;
    public ushort SectionHeaderEntrySize;
    public ushort SectionHeaderCount;
    public ushort SectionNameIndex;
}
