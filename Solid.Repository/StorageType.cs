/*
 * Enumerates where release data is read from and how releases are split into pieces.
 */
namespace Solid.Repository
{
    public enum StorageType
    {
        File,
        Piece
    }

    public enum ReleaseScanType
    {
        Fixed,
        Rollsum
    }
}
