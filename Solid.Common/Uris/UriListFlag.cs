/*
 * Bit flags choosing whether listings include hidden or system entries.
 */
using System;

namespace Solid.Common.Uris;

[Flags]
public enum UriListFlag
{
    None = 0,
    IncludeHidden = (1 << 0),
    IncludeSystem = (1 << 1),
    Hidden = IncludeHidden,
    System = IncludeSystem,
}
