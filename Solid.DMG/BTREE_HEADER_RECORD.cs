/*
 * Packed B-tree header record: depth, root and leaf node numbers, record and node counts, node and
 * key sizes, then the tree type, key comparison and attribute flags.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BTREE_HEADER_RECORD
    {

        public ushort TreeDepth;
        public uint RootNode;
        public uint LeafRecords;
        public uint FirstLeafNode;
        public uint LastLeafNode;
        public ushort NodeSize;
        public ushort MaxKeyLength;
        public uint TotalNodes;
        public uint FreeNodes;
        public ushort Reserved1;
        public uint ClumpSize;

        public BTREE_TYPE Type;
        public BTREE_COMPARE_TYPE KeyCompare;
        public BTREE_ATTRIBUTES_TYPE Attributes;

        /// <summary>
        /// Marshals as a fixed run of 16 uints, 64 bytes; in a default struct the array is null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] Reserved3;

    }

}
