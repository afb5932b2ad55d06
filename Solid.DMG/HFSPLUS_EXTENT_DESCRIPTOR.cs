/*
 * 8-byte extent: a uint start block followed by a uint block count.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPLUS_EXTENT_DESCRIPTOR
    {

        public uint StartBlock;
        public uint BlockCount;

    }

}
