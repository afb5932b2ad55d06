/*
 * Data type tags numbered 0 to 7; the four-character codes exist only as Description text, so
 * turning a code into a member has to read that attribute.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum DS_DATA_TYPE : uint
{

    [Description("long")]
    Long = 0x00,

    [Description("shor")]
    Shor = 0x01,

    [Description("bool")]
    Bool = 0x02,

    [Description("blob")]
    Blob = 0x03,

    [Description("type")]
    Type = 0x04,

    [Description("ustr")]
    Ustr = 0x05,

    [Description("comp")]
    Comp = 0x06,

    [Description("dutc")]
    Dutc = 0x07

}
