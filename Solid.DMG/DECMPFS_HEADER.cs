/*
 * 16-byte header: a uint Magic, a uint compression type, then a 64-bit FileSize at offset 8.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DECMPFS_HEADER
    {

        public uint Magic;
        public DECMPFS_COMPRESSION_TYPE CompressionType;
        public ulong FileSize;

    }

}
