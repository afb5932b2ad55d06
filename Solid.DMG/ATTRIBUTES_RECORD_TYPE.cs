/*
 * Tags telling which of the three attribute record layouts follows, with display text.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum ATTRIBUTES_RECORD_TYPE : uint
{

    [Description("Inline Data")] InlineData = 0x10,
    [Description("Fork Data")] ForkData = 0x20,
    [Description("Extents")] Extents = 0x30,

}
