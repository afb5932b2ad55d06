using System;

namespace Solid.Common
{
    /// <summary>
    /// For two lists, ListAppend takes precedence over Overwrite. None keeps lhs.
    /// </summary>
    [Flags]
    public enum MergeFlags
    {
        None = 0,
        Overwrite = (1 << 0),
        ListAppend = (1 << 1),
    }
}
