namespace Solid.DMG;

public static class UDIF_CONSTANTS
{

    public const uint SIGNATURE = 0x796C6F6B;

    public const uint DEVICE_IMAGE_TYPE = 0x01;
    public const uint PARTITION_IMAGE_TYPE = 0x02;

}
