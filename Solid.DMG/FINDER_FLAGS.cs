/*
 * Single-bit ushort flags, except Color, which spans bits 1 to 3 (0x0E); read it as (flags &
 * Color) >> 1 to get a value from 0 to 7.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum FINDER_FLAGS : ushort
{

    IsOnDesk = 1 << 0,
    Color = 7 << 1,
    IsShared = 1 << 6,
    HasNoINITs = 1 << 7,
    HasBeenInited = 1 << 8,
    HasCustomIcon = 1 << 10,
    IsStationery = 1 << 11,
    NameLocked = 1 << 12,
    HasBundle = 1 << 13,
    IsInvisible = 1 << 14,
    IsAlias = 1 << 15

}
