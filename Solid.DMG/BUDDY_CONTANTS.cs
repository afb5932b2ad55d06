/*
 * Holds the buddy header signature as a uint constant, the same type as
 * BUDDY_ALLOC_HEADER.Signature.
 */
namespace Solid.DMG;

public static class BUDDY_CONTANTS
{

    public const uint SIGNATURE = 0x42756431;

}
