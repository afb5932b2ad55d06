/*
 * Chunk types in a blkx table: zero fill, raw, ignored, three compression kinds, comment, and
 * Final.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum BLKX_CHUNK_TYPE : uint
{

    [Description("Zero Fill")] ZEROFILL = 0x00000000,
    [Description("Raw")] RAW = 0x00000001,
    [Description("Ignore")] IGNORE = 0x00000002,
    [Description("ADC")] ADC = 0x80000004,
    [Description("Zlib")] ZLIB = 0x80000005,
    [Description("Bzip2")] BZIP2 = 0x80000006,
    [Description("Comment")] COMMENT = 0x7FFFFFFE,
    [Description("Final")] FINAL = 0xFFFFFFFF,

}
