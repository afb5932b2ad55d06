/*
 * 80 bytes: a 64-bit logical size, two uints, then the 64-byte extent record at offset 16.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPLUS_FORK_DATA
    {

        public ulong LogicalSize;

        public uint ClumpSize;

        public uint TotalBlocks;

        public HFSPLUS_EXTENT_RECORD Extents;

    }

}
