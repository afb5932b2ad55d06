/*
 * Exception carrying the expected and actual digest strings and the index of the piece whose
 * digest did not match.
 */
using System;

namespace Solid.Common
{
    [Serializable]
    public class DigestMismatchException : Exception
    {
        public string ActualDigest { get; set; } = string.Empty;

        public string ExpectedDigest { get; set; } = string.Empty;

        /// <summary>
        /// Stays -1 when no piece index was given, as with the parameterless constructor.
        /// </summary>
        public int PieceIndex { get; set; } = -1;

        public DigestMismatchException()
        {
        }

        public DigestMismatchException(string message, string expectedDigest, string actualDigest, int pieceIndex) : base(message)
        {
            ExpectedDigest = expectedDigest;
            ActualDigest = actualDigest;
            PieceIndex = pieceIndex;
        }

        public DigestMismatchException(string message, string expectedDigest, string actualDigest, int pieceIndex, Exception inner) : base(message, inner)
        {
            ExpectedDigest = expectedDigest;
            ActualDigest = actualDigest;
            PieceIndex = pieceIndex;
        }
    }
}
