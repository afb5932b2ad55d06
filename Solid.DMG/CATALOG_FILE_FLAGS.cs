/*
 * Bit flags in a ushort for catalog file records; bits 0 to 7 are named, and values combine with
 * bitwise OR.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum CATALOG_FILE_FLAGS : ushort
{

    Locked = 1 << 0,
    ThreadExists = 1 << 1,

    HasAttributes = 1 << 2,
    HasSecurity = 1 << 3,
    HasFolderCount = 1 << 4,
    HasLinkChain = 1 << 5,
    HasChildLink = 1 << 6,
    HasDateAdded = 1 << 7

}
