/*
 * Five consecutive uints with no padding, 20 bytes in all, holding a block, a height, two counts
 * and a page size.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DSBTREE_HEADER
    {

        public uint BlockID;

        public uint Height;

        public uint RecordCount;

        public uint NodeCount;

        public uint PageSize;

    }

}
