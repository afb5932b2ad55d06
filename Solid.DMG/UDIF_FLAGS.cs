/*
 * UDIF_RESOURCE_FILE.Flags is a plain uint, so test this bit as (Flags &
 * (uint)UDIF_FLAGS.Flattened) != 0.
 */
namespace Solid.DMG;

public enum UDIF_FLAGS : uint
{

    Flattened = 1 << 0

}
