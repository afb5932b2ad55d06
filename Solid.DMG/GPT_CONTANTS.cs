/*
 * GPT header signature as a ulong, the type of GPT_HEADER.Signature.
 */
namespace Solid.DMG;

public static class GPT_CONTANTS
{

    public const ulong SIGNATURE = 0x5452415020494645UL;

}
