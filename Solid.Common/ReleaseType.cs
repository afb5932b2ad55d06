/*
 * Enumerates the two release kinds, File (0) and Piece (1).
 */
using Solid.Common.Structures;

namespace Solid.Common
{
    public enum ReleaseType
    {
        File,
        Piece
    }

}
