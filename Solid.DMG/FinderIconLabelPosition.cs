/*
 * Label positions 0 and 1, with four-character codes kept in Description.
 */
using System.ComponentModel;

namespace Solid.DMG
{

    public enum FinderIconLabelPosition : uint
    {

        [Description("botm")]
        Bottom = 0x00,

        [Description("rght")]
        Right = 0x01

    }

}
