/*
 * Permission bits 0 to 11; for example 0x1ED (rwxr-xr-x) is 256+128+64+32+8+4+1.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum HFSPLUS_FILEMODE_FLAGS : ushort
{

    OtherRead = 1 << 2,
    OtherWrite = 1 << 1,
    OtherExecute = 1 << 0,

    GroupRead = 1 << 5,
    GroupWrite = 1 << 4,
    GroupExecute = 1 << 3,

    OwnerRead = 1 << 8,
    OwnerWrite = 1 << 7,
    OwnerExecute = 1 << 6,

    UserIDOnExecute = 1 << 11,
    GroupIDOnExecute = 1 << 10,
    StickyBit = 1 << 9,

    /// <summary>
    /// Bits 12 to 15 form one type field, so BlockSpecial (0x6000) contains Directory's bit;
    /// compare (mode &amp; 0xF000) rather than using HasFlag.
    /// </summary>
    NamedPipe = 1 << 12,
    CharSpecial = 1 << 13,
    Directory = 1 << 14,
    BlockSpecial = 1 << 13 | 1 << 14,
    Regular = 1 << 15,
    SymbolicLink = 1 << 15 | 1 << 13,
    Whiteout = 1 << 15 | 1 << 14

}
