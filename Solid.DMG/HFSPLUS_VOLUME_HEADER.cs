/*
 * Packed volume header mapping 512 bytes: 80 bytes of scalar fields, 32 bytes of FinderInfo, then
 * five 80-byte forks from offset 112.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPLUS_VOLUME_HEADER
    {

        public ushort Signature;

        public ushort Version;

        public HFSPLUS_VOLUME_ATTRIBUTES Attributes;

        public uint LastMountedVersion;

        public uint JournalInfoBlock;

        public uint CreateDate;

        public uint ModifyDate;

        public uint BackupDate;

        public uint CheckedDate;

        public uint FileCount;

        public uint FolderCount;

        public uint BlockSize;

        public uint TotalBlocks;

        public uint FreeBlocks;


        public uint NextAllocationHint;

        public uint ResourceClumpSize;

        public uint DataClumpSize;

        public uint NextCatalogID;

        public uint WriteCount;

        /// <summary>
        /// Sits at offset 72; with Pack = 1 there is no alignment padding before this ulong.
        /// </summary>
        public ulong EncodingsBitmap;

        /// <summary>
        /// Eight uints, 32 bytes, covering offsets 80 to 111.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] FinderInfo;

        /// <summary>
        /// Starts at offset 112; each later fork begins 80 bytes after the one before, so
        /// StartupFile ends at 512.
        /// </summary>
        public HFSPLUS_FORK_DATA AllocationFile;

        public HFSPLUS_FORK_DATA ExtentsFile;

        public HFSPLUS_FORK_DATA CatalogFile;

        public HFSPLUS_FORK_DATA AttributesFile;

        public HFSPLUS_FORK_DATA StartupFile;

    }

}
