/*
 * Marshals eight consecutive uints into a 32-byte header with no padding.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BUDDY_ALLOC_HEADER
    {

        public uint Disk;
        /// <summary>
        /// Same uint width as BUDDY_CONTANTS.SIGNATURE, so the two compare directly.
        /// </summary>
        public uint Signature;

        public uint InfoBlockOffset;
        public uint InfoBlockOffsetCopy;
        public uint InfoBlockSize;

        public uint Unknown1;
        public uint Unknown2;

        public uint Unknown3;

    }

}
