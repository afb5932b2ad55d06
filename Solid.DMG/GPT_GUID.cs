/*
 * 16-byte GUID laid out as an int, two shorts and an 8-byte array, with no padding.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GPT_GUID
    {

        public int Data1;
        public short Data2;
        public short Data3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

    }

}
