/*
 * Catalog node IDs with display text; the numbers match CATALOG_ID member for member, so a value
 * cast between the two lands on the corresponding member. IDs 9 to 13 have no member, and 16 marks
 * the first user node.
 */
using System.ComponentModel;

namespace Solid.DMG;

public enum HFS_CATALOG_NODE_ID : uint
{

    [Description("Root Parent")]
    ROOT_PARENT = 1,

    [Description("Root Folder")]
    ROOT_FOLDER = 2,

    [Description("Extents File")]
    EXTENTS_FILE = 3,

    [Description("Catalog File")]
    CATALOG_FILE = 4,

    [Description("Bad Block File")]
    BADBLOCK_FILE = 5,

    [Description("Allocation File")]
    ALLOCATION_FILE = 6,

    [Description("Startup File")]
    STARTUP_FILE = 7,

    [Description("Attributes File")]
    ATTRIBUTES_FILE = 8,

    [Description("Repair Catalog File")]
    REPAIR_CATALOG_FILE = 0x0E,

    [Description("Bogus Extent File")]
    BOGUS_EXTENT_FILE = 0x0F,

    [Description("First User Catalog Node")]
    FIRST_USER_CATALOG_NODE = 16

}
