/*
 * Packed header of a blkx table for one partition, giving its signature, version, sector range,
 * data offset, checksum and chunk count. UniversalDisk reads SectorCount to pick the largest
 * partition and stores the partition's CRC-32 in Checksum.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BLKX_TABLE
    {

        public uint Signature;
        public uint Version;

        public ulong SectorNumber;
        public ulong SectorCount;

        public ulong DataOffset;

        public uint DecompressSectorCount;
        public uint BlocksDescriptor;

        public uint Reserved1;
        public uint Reserved2;
        public uint Reserved3;
        public uint Reserved4;
        public uint Reserved5;
        public uint Reserved6;

        public UDIF_CHECKSUM Checksum;

        public uint NumberOfBlockChunks;

    }

}
