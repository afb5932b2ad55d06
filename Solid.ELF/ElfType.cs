/*
 * 16-bit object file kinds numbered from 1, so Executable is 2, Shared 3 and Core 4.
 */
namespace Solid.ELF;

public enum ELF_TYPE : ushort
{
    Relocatable = 1,
    Executable,
    Shared,
    Core,
}
