/*
 * Defines the section attribute bits and the 32-bit ELF section header, whose ten 4-byte fields
 * pack into 40 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Solid.ELF;

[Flags]
public enum ELF_SECTION_ATTRIBUTES : uint
{
    /// <summary>
    /// The bits combine, so Write | Alloc gives 3.
    /// </summary>
    Write    = 1 << 0,
    Alloc    = 1 << 1,
    Execute  = 1 << 2,
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ELF_SECTION_HEADER_32
{
    public uint NameOffset;
    public ELF_SECTION_TYPE Type;
    public ELF_SECTION_ATTRIBUTES Attributes;
    public uint VirtualAddress;
    public uint FileOffset;
    public uint FileSize;
    public uint Index;
    public uint ExtraInfo;
    public uint Alignment;
    public uint EntrySize;
}
