/*
 * One-byte tree kinds with display text via Description: ControlFile is 0, FirstUser 0x80 and
 * Reserved 0xFF.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum BTREE_TYPE : byte
{

    [Description("Control File")]
    ControlFile = 0,

    [Description("First User")]
    FirstUser = 0x80,

    [Description("Reserved")]
    Reserved = 0xFF

}
