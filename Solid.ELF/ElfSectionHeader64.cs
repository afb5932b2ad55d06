/*
 * Defines 64-bit section attribute bits and the 64-bit ELF section header, packed into 64 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Solid.ELF;

[Flags]
public enum ELF_SECTION_ATTRIBUTES_64 : ulong
{
    Write    = 1 << 0,
    Alloc    = 1 << 1,
    Execute  = 1 << 2,
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ELF_SECTION_HEADER_64
{
    public uint NameOffset;
    public ELF_SECTION_TYPE Type;
    /// <summary>
    /// This field is 8 bytes wide because its enum is ulong, while the 32-bit header's is 4 bytes.
    /// </summary>
    public ELF_SECTION_ATTRIBUTES_64 Attributes;
    public ulong VirtualAddress;
    public ulong FileOffset;
    public ulong FileSize;
    public uint Index;
    public uint ExtraInfo;
    public ulong Alignment;
    public ulong EntrySize;
}
