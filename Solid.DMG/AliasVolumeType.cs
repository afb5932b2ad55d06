using System.ComponentModel;

namespace Solid.DMG;

/// <summary>
/// Kind of volume an alias target lives on, from fixed and network disks to floppy sizes.
/// </summary>
public enum AliasVolumeType : ushort
{

    [Description("Fixed Disk")] FixedDisk = 0,
    [Description("Network Disk")] NetworkDisk = 1,
    [Description("400KB Floppy")] Floppy400K = 2,
    [Description("800KB Floppy")] Floppy800K = 3,
    [Description("1.44MB Floppy")] Floppy1440K = 4,
    [Description("Other Ejectable Media")] OtherEjectableMedia = 5,

}
