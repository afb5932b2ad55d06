/*
 * System type codes as ushort, matching the width of DRIVER_DESCRIPTOR_ENTRY.SystemType.
 */
namespace Solid.DMG;

public enum DRIVER_SYSTEM_TYPE : ushort
{

    MacOS = 1,

}
