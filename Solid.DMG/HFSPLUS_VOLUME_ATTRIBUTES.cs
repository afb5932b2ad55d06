/*
 * Volume attribute bits 7 to 13, 15 and 31, each with display text via Description.
 */
using System;
using System.ComponentModel;

namespace Solid.DMG;

[Flags]
public enum HFSPLUS_VOLUME_ATTRIBUTES : uint
{

    [Description("Volume Hardware Lock")]
    VolumeHardwareLock = 1 << 7,

    [Description("Volume Unmounted")]
    VolumeUnmounted = 1 << 8,

    [Description("Volume Spared Blocks")]
    VolumeSparedBlocks = 1 << 9,

    [Description("Volume No Cache Required")]
    VolumeNoCacheRequired = 1 << 10,

    [Description("Boot Volume Inconsistent")]
    BootVolumeInconsistent = 1 << 11,

    [Description("Catalog Node IDs Reused")]
    CatalogNodeIDsReused = 1 << 12,

    [Description("Volume Journaled")]
    VolumeJournaled = 1 << 13,

    [Description("Volume Software Lock")]
    VolumeSoftwareLock = 1 << 15,

    /// <summary>
    /// The U suffix keeps 1 &lt;&lt; 31 unsigned; as an int it would be negative and could not
    /// convert to the uint base type.
    /// </summary>
    [Description("Unused Nodes Zero Filled")]
    UnusedNodesZeroFilled = 1U << 31

}
