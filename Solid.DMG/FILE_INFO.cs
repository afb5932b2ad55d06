/*
 * 16 bytes: two uint type codes, ushort flags at offset 8, a 4-byte POINT and a 2-byte reserve.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FILE_INFO
    {

        public uint FileType;
        public uint FileCreator;

        public FINDER_FLAGS FinderFlags;
        public POINT Location;
        public ushort Reserved;

    }

}
