/*
 * Only bits 2, 7, 8 and 15 of the ushort are named.
 */
using System;

namespace Solid.DMG;

[Flags]
public enum FINDER_EXTENDED_FLAGS : ushort
{

    AreInvalid = 1 << 15,

    HasCustomBadge = 1 << 8,

    ObjectIsBusy = 1 << 7,

    HasRoutingInfo = 1 << 2

}
