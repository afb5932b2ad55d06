/*
 * CharSet.Unicode makes each char two bytes, so Length plus 255 chars marshals to 512 bytes.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct HFSPLUS_UNICODESTRING_255
    {

        public ushort Length;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
        public char[] String;

    }

}
