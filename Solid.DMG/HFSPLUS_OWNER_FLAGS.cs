/*
 * Byte flags on bits 0 to 3 and 5; bit 4 has no member.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum HFSPLUS_OWNER_FLAGS : byte
{

    NoDump = 1 << 0,

    Immutable = 1 << 1,

    Append = 1 << 2,

    Opaque = 1 << 3,

    Compressed = 1 << 5

}
