/*
 * Fixed 14-byte node descriptor with no padding: two uint links, a type byte, a height byte, then
 * two ushorts.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BTREE_NODE_DESCRIPTOR
    {

        public uint NextNode;
        public uint PreviousNode;

        public BTREE_NODE_TYPE Type;

        public byte Height;
        public ushort RecordCount;
        public ushort Reserved;

    }

}
