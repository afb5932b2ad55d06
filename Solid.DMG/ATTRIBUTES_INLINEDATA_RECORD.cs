/*
 * Packed inline-data attribute header: a type tag, two reserved words, then the logical size.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ATTRIBUTES_INLINEDATA_RECORD
    {

        public ATTRIBUTES_RECORD_TYPE RecordType;

        public uint Reserved1;
        public uint Reserved2;

        public uint LogicalSize;

    }

}
