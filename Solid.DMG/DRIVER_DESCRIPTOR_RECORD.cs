/*
 * Every field falls on an even offset, so Pack = 2 adds no padding: 18 bytes of header plus one
 * 8-byte entry make 26.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct DRIVER_DESCRIPTOR_RECORD
    {

        public ushort Signature;

        public ushort BlockSize;
        public uint BlockCount;

        public ushort DeviceType;
        public ushort DeviceID;
        public uint Data;

        public ushort DriverCount;

        /// <summary>
        /// SizeConst = 1 marshals exactly one entry, whatever DriverCount holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public DRIVER_DESCRIPTOR_ENTRY[] Entries;

    }

}
