/*
 * 8-byte driver entry: a uint start block, then a ushort size and a ushort system type.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DRIVER_DESCRIPTOR_ENTRY
    {

        public uint StartBlock;
        public ushort Size;
        public ushort SystemType;

    }

}
