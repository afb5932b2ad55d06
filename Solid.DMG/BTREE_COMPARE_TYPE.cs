/*
 * How keys in a B-tree are compared: not at all, by case folding, or binary.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum BTREE_COMPARE_TYPE : byte
{

    [Description("None")]
    None = 0,

    [Description("Case Folding")]
    CaseFoldingCaseInsensitive = 0xCF,

    [Description("Binary Compare")]
    BinaryCompare = 0xBC

}
