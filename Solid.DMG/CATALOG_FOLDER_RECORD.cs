/*
 * Laid out like CATALOG_FILE_RECORD through TextEncoding and Reserved, with Valence where the file
 * record has Reserved1 and no forks after, giving 86 bytes.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CATALOG_FOLDER_RECORD
    {

        public ushort Flags;

        public uint Valence;

        public uint ID;

        public uint CreateDate;

        public uint ModifyDate;
        public uint AttribDate;
        public uint AccessDate;
        public uint BackupDate;

        public HFSPLUS_BSD_INFO Permissions;

        public FOLDER_INFO FolderInfo;
        public EXTENDED_FOLDER_INFO ExtendedFolderInfo;

        public uint TextEncoding;
        public uint Reserved;

    }

}
