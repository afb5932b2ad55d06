/*
 * Attribute record whose payload is an HFS+ extent record, packed without padding.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ATTRIBUTES_EXTENT_RECORD
    {

        public ATTRIBUTES_RECORD_TYPE RecordType;

        public uint Reserved;

        public HFSPLUS_EXTENT_RECORD Extents;

    }

}
