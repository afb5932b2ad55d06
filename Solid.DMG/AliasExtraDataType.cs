/*
 * Tags for the extra data items of an alias record, each with display text from Description.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum AliasExtraDataType : ushort
{

    [Description("Directory Name")] DirectoryName = 0,
    [Description("Directory IDs")] DirectoryIDs = 1,
    [Description("Absolute Path")] AbsolutePath = 2,
    [Description("File Name UTF-16")] FileNameUTF16 = 14,
    [Description("Volume Name UTF-16")] VolumeNameUtf16 = 15,
    [Description("Volume Relative Path")] VolumeRelativePath = 18,
    [Description("Volume Mount Point")] VolumeMountPoint = 19,
    /// <summary>
    /// 0xFFFF closes the list of tagged items.
    /// </summary>
    [Description("End Of List")] EndOfList = 0xFFFF,

}
