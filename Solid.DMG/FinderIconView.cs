/*
 * View modes numbered 0 to 3; each four-character code, mixed-case ones included, exists only in
 * Description.
 */
using System.ComponentModel;

namespace Solid.DMG
{

    public enum FinderIconView : uint
    {

        [Description("icnv")]
        Icons = 0x00,

        [Description("clmv")]
        Columns = 0x01,

        [Description("Nlsv")]
        List = 0x02,

        [Description("Flwv")]
        Coverflow = 0x03

    }

}
