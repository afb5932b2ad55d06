/*
 * Record kinds as ushort values 1 to 4, each with display text via Description.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum CATALOG_RECORD_TYPE : ushort
{

    [Description("Folder")] Folder = 0x0001,
    [Description("File")] File = 0x0002,
    [Description("Folder Thread")] FolderThread = 0x0003,
    [Description("File Thread")] FileThread = 0x0004,

}
