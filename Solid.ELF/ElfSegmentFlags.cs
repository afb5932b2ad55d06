/*
 * Segment permission bits, so a read-execute segment has the value 5 (Readable | Executable).
 */
using System;

namespace Solid.ELF;

[Flags]
public enum ELF_SEGMENT_FLAGS : uint
{
    Executable = 1,
    Writable = 2,
    Readable = 4,
}
