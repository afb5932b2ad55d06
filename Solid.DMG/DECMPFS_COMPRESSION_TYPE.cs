namespace Solid.DMG;

public enum DECMPFS_COMPRESSION_TYPE : uint
{

    Inline = 0x03, // Data stored inline on the attribute
    Resource = 0x04, // Data stored on the attribute's resource fork
    /// <summary>
    /// Only these three values are named; others cast but match no member.
    /// </summary>
    LZVN = 0x07,

}
