/*
 * Driver map sizes and offsets, with two sums derived from them at compile time.
 */
namespace Solid.DMG;

public static class DRIVER_CONSTANTS
{

    public const ushort SIGNATURE = 0x4552; // 'ER'

    public const ushort SECTOR_SIZE = 512;

    public const ushort MAP_SIZE = 1;
    public const ushort FREE_SIZE = 10;
    public const ushort PARTITION_SIZE = 63;
    public const ushort PARTITION_OFFSET = 1;

    public const ushort ATAPI_SIZE = 8;
    public const ushort ATAPI_OFFSET = 64;

    /// <summary>
    /// 1 + 10 + 63 + 8 = 82; the sum has to stay within ushort range to remain a valid constant.
    /// </summary>
    public const ushort EXTRA_SIZE = MAP_SIZE + FREE_SIZE + PARTITION_SIZE + ATAPI_SIZE;
    /// <summary>
    /// 8 + 64 = 72.
    /// </summary>
    public const ushort USER_OFFSET = ATAPI_SIZE + ATAPI_OFFSET;

}
