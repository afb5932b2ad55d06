/*
 * Describes one 64-bit ELF program header, packed into 56 bytes.
 */
using System.Runtime.InteropServices;

namespace Solid.ELF;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ELF_PROGRAM_HEADER_64
{
    public ELF_SEGMENT_TYPE SegmentType;
    /// <summary>
    /// Flags follows SegmentType here, so both 4-byte fields come before the six 8-byte ones.
    /// </summary>
    public ELF_SEGMENT_FLAGS Flags;
    public ulong SegmentOffset;
    public ulong VirtualAddress;
    public ulong PhysicalAddress;
    public ulong SegmentFileSize;
    public ulong SegmentMemorySize;
    public ulong Alignment;
}
