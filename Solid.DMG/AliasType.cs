using System.ComponentModel;

namespace Solid.DMG;

/// <summary>
/// Whether an alias points to a file or to a folder.
/// </summary>
public enum AliasType : ushort
{

    [Description("File")] File = 0,
    [Description("Folder")] Folder = 1,

}
