/*
 * 8 bytes of shorts in top, left, bottom, right order, not left-first.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RECT
    {

        public short Top;
        public short Left;
        public short Bottom;
        public short Right;

    }

}
