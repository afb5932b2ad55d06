/*
 * Volume format constants; the three maximum key lengths are built from sizeof terms, so each
 * stays a compile-time ushort.
 */
namespace Solid.DMG;

public static class HFSPLUS_CONSTANTS
{

    public const ushort SIGNATURE = 0x482B;

    public const ushort VERSION = 4;

    public const uint SECTOR_SIZE = 0x200;

    public const uint START_SECTOR = 0x02;

    public const uint BLOCK_SIZE = 0x1000;

    public const uint DATA_CLUMP_SIZE = 0x10000;
    public const uint RESOURCE_CLUMP_SIZE = 0x10000;
    public const uint BTREE_CLUMP_SIZE = 0x8000;

    public const uint ATTRIBUTES_MIN_NODE_SIZE = 0x2000;
    /// <summary>
    /// 127 × 2 + 2 × 4 + 2 × 2 = 266.
    /// </summary>
    public const ushort ATTRIBUTES_MAX_KEY_LENGTH = 127 * sizeof(ushort) + 2 * sizeof(uint) + 2 * sizeof(ushort);

    public const uint EXTENT_MIN_NODE_SIZE = 0x1000;
    /// <summary>
    /// 2 × 1 + 2 × 4 = 10.
    /// </summary>
    public const ushort EXTENT_MAX_KEY_LENGTH = 2 * sizeof(byte) + 2 * sizeof(uint);

    public const uint CATALOG_MIN_NODE_SIZE = 0x1000;
    /// <summary>
    /// 255 × 2 + 4 + 2 = 516.
    /// </summary>
    public const ushort CATALOG_MAX_KEY_LENGTH = 255 * sizeof(ushort) + sizeof(uint) + sizeof(ushort);

    public const uint LAST_MOUNTED_VERSION = 0x31302E30; // '10.0'

    /// <summary>
    /// 0x10000 × 16 = 0x100000, or 1048576.
    /// </summary>
    public const uint MAX_CHUNK_UNCOMPRESSED_SIZE = 0x10000U * 16;

}
