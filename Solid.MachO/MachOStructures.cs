using System.Runtime.InteropServices;

using Solid.Common;

namespace Solid.MachO
{
    public enum LOAD_COMMAND_TYPE : uint
    {
        SEGMENT = 0x1,
        SYM_TAB = 0x2,
        DY_SYM_TAB = 0xb,
        SEGMENT_64 = 0x19,
        CODE_SIGNATURE = 0x1d,
        SEGMENT_SPLIT_INFO = 0x1e,
        DYLD_INFO = 0x22,
        DYLD_INFO_ONLY = 0x80000022,
        FUNCTION_STARTS = 0x26,
        DATA_IN_CODE = 0x29,
        LINKER_OPTIMIZATION_HINT = 0x2e,
        DYLD_EXPORT_TRIE = 0x80000033,
        DYLD_CHAINED_FIXUPS = 0x80000034,
    }

    // Load command header (little-endian, as the thin Mach-O files this code handles)
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LOAD_COMMAND
    {
        public LOAD_COMMAND_TYPE Type;
        public uint Size;
    }

    // mach_header; mach_header_64 has one more reserved uint
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MACH_HEADER
    {
        public uint Magic;
        public uint CpuType;
        public uint CpuSubType;
        public uint FileType;
        public uint CommandCount;
        public uint CommandsSize;
        public uint Flags;
    }

    // Universal (fat) header and architectures, big-endian
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FAT_HEADER
    {
        [Endian(Endianness.BigEndian)] public uint Magic;
        [Endian(Endianness.BigEndian)] public uint ArchCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FAT_ARCH
    {
        [Endian(Endianness.BigEndian)] public uint CpuType;
        [Endian(Endianness.BigEndian)] public uint CpuSubType;
        [Endian(Endianness.BigEndian)] public uint Offset;
        [Endian(Endianness.BigEndian)] public uint Size;
        [Endian(Endianness.BigEndian)] public uint Align;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FAT_ARCH_64
    {
        [Endian(Endianness.BigEndian)] public uint CpuType;
        [Endian(Endianness.BigEndian)] public uint CpuSubType;
        [Endian(Endianness.BigEndian)] public ulong Offset;
        [Endian(Endianness.BigEndian)] public ulong Size;
        [Endian(Endianness.BigEndian)] public uint Align;
        [Endian(Endianness.BigEndian)] public uint Reserved;
    }
}
