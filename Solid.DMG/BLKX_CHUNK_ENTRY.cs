/*
 * One packed chunk entry of a blkx table: its type, a sector range, and the offset and length of
 * its stored data.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BLKX_CHUNK_ENTRY
    {

        public BLKX_CHUNK_TYPE EntryType;
        public uint Comment;

        public ulong SectorNumber;
        public ulong SectorCount;

        public ulong CompressedOffset;
        public ulong CompressedLength;

    }

}
