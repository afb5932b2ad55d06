/*
 * Four uints, 16 bytes, the type of UDIF_RESOURCE_FILE.SegmentID.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UDIF_ID
    {

        public uint Data1;
        public uint Data2;
        public uint Data3;
        public uint Data4;

    }

}
