/*
 * Exactly eight 8-byte descriptors marshalled inline, 64 bytes, with no separate count field.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPLUS_EXTENT_RECORD
    {

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public HFSPLUS_EXTENT_DESCRIPTOR[] Descriptors;

    }

}
