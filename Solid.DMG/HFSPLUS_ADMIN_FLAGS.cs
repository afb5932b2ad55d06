/*
 * Byte flags on bits 0 to 3; values combine with bitwise OR.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum HFSPLUS_ADMIN_FLAGS : byte
{

    Archived = 1 << 0,

    Immutable = 1 << 1,

    Append = 1 << 2,

    Hidden = 1 << 3

}
