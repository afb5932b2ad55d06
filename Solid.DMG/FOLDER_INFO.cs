/*
 * 16 bytes: an 8-byte RECT, ushort flags at offset 8, a 4-byte POINT and a 2-byte reserve.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FOLDER_INFO
    {

        public RECT WindowBounds;

        public FINDER_FLAGS FinderFlags;
        public POINT Location;
        public ushort Reserved;

    }

}
