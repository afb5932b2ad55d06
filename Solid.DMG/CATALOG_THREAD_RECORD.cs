/*
 * A short and a uint with no padding, so ParentID starts at byte 2 and the record takes 6 bytes.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CATALOG_THREAD_RECORD
    {

        public short Reserved;

        public uint ParentID;

    }

}
