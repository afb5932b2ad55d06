/*
 * Packed file record: 2+4+4 bytes, five 4-byte dates, 16-byte permissions, two 16-byte info blocks
 * and 8 bytes of encoding and reserve, then two 80-byte forks, for 246 bytes in all.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CATALOG_FILE_RECORD
    {

        public CATALOG_FILE_FLAGS Flags;
        public uint Reserved1;

        public uint ID;

        public uint CreateDate;

        public uint ModifyDate;
        public uint AttribDate;
        public uint AccessDate;
        public uint BackupDate;

        public HFSPLUS_BSD_INFO Permissions;

        public FILE_INFO FileInfo;
        public EXTENDED_FILE_INFO ExtendedFileInfo;

        public uint TextEncoding;
        public uint Reserved2;

        public HFSPLUS_FORK_DATA DataFork;
        public HFSPLUS_FORK_DATA ResourceFork;

    }

}
