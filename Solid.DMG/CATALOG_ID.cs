/*
 * Fixed catalog IDs as uint; 9 to 13 have no member, and user nodes start at 0x10.
 */
namespace Solid.DMG;

public enum CATALOG_ID : uint
{

    RootParent = 0x01,

    RootFolder = 0x02,

    ExtentsFile = 0x03,

    CatalogFile = 0x04,

    BadBlockFile = 0x05,

    AllocationFile = 0x06,

    StartupFile = 0x07,

    AttributesFile = 0x08,

    RepairCatalogFile = 0x0E,

    BogusExtentFile = 0x0F,

    FirstUserCatalogNode = 0x10

}
