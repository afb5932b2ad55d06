/*
 * Two shorts, V before H, 4 bytes with no padding.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct POINT
    {

        public short V;
        public short H;

    }

}
