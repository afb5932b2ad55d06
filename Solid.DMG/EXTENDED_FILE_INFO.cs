/*
 * 16 bytes: an 8-byte reserve, ushort flags, a 2-byte reserve and an int folder ID at offset 12.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EXTENDED_FILE_INFO
    {

        public long Reserved1;

        public FINDER_EXTENDED_FLAGS ExtendedFinderFlags;
        public short Reserved2;

        public int PutAwayFolderID;

    }

}
