/*
 * Describes one 32-bit ELF program header; the packed sequential layout places its eight 4-byte
 * fields back to back, 32 bytes in all.
 */
using System.Runtime.InteropServices;

namespace Solid.ELF;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ELF_PROGRAM_HEADER_32
{
    public ELF_SEGMENT_TYPE SegmentType;
    public uint SegmentOffset;
    public uint VirtualAddress;
    public uint PhysicalAddress;
    public uint SegmentFileSize;
    public uint SegmentMemorySize;
    public ELF_SEGMENT_FLAGS Flags;
    public uint Alignment;
}
