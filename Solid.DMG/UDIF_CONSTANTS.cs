/*
 * SIGNATURE has the uint width of UDIF_RESOURCE_FILE.Signature; the image types are 1 and 2.
 */
namespace Solid.DMG;

public static class UDIF_CONSTANTS
{

    public const uint SIGNATURE = 0x6B6F6C79;

    public const uint DEVICE_IMAGE_TYPE = 0x01;
    public const uint PARTITION_IMAGE_TYPE = 0x02;

}
