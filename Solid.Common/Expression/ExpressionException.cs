/*
 * Exception for expression errors that carries a Position next to the message. Constructors
 * without a position leave Position at -1.
 */
#pragma warning disable SA1649 // File name must match first type name
namespace Solid.Common.Expression
{
    using System;

    [Serializable]
    public class ExpressionException : Exception
    {
        /// <summary>
        /// -1 marks an error with no known location. Callers shown here pass int positions, which
        /// widen to long.
        /// </summary>
        public long Position { get; set; } = -1;

        public ExpressionException()
        {
        }

        public ExpressionException(string message)
            : base(message)
        {
        }

        public ExpressionException(string message, long position)
            : base(message)
        {
            this.Position = position;
        }

        public ExpressionException(string message, long position, Exception inner)
            : base(message, inner)
        {
            this.Position = position;
        }
    }
}
#pragma warning restore SA1649 // File name must match first type name
