/*
 * Flag bits of a B-tree header's attributes; they combine, so 0x6 means BigKeys plus
 * VariableIndexKeys.
 */
using System;
using System.ComponentModel;

namespace Solid.DMG;

[Flags]
public enum BTREE_ATTRIBUTES_TYPE : uint
{

    [Description("Bad Close")]
    BadClose = 0x00000001,

    [Description("Big Keys")]
    BigKeys = 0x00000002,

    [Description("Variable Index Keys")]
    VariableIndexKeys = 0x00000004

}
