/*
 * Background kinds numbered 0 to 2; the four-character codes exist only as Description text.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum FinderBackgroundType : uint
{

    [Description("DefB")]
    Default = 0x00,

    [Description("ClrB")]
    SolidColor = 0x01,

    [Description("PctB")]
    Picture = 0x02

}
