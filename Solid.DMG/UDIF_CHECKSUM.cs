/*
 * 136 bytes: type and size uints, then 32 uints of data, whatever Size holds.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UDIF_CHECKSUM
    {

        public uint Type;
        public uint Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public uint[] Data;

    }

}
