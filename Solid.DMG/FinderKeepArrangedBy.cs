/*
 * Arrangement modes 0 and 1, with four-character codes kept in Description.
 */
using System.ComponentModel;

namespace Solid.DMG
{

    public enum FinderKeepArrangedBy : uint
    {

        [Description("none")]
        None = 0x00,

        [Description("grid")]
        Grid = 0x01

    }

}
