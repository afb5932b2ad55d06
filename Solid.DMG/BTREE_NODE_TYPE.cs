/*
 * One-byte node kinds; Leaf uses 0xFF, the top of the byte range, while the others are 0 to 2.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum BTREE_NODE_TYPE : byte
{

    [Description("Leaf")]
    Leaf = 0xFF,

    [Description("Index")]
    Index = 0,

    [Description("Header")]
    Header = 1,

    [Description("Map")]
    Map = 2,

}
