/*
 * Immutable description of one operator: its precedence, its associativity, whether it may appear
 * as a unary operator, and the Evaluate delegate that combines two tokens at a position, matching
 * the signatures in ExpressionOperations.
 */
using System;

namespace Solid.Common.Expression
{
    public class ExpressionOperator
    {
        public enum Association
        {
            Left,
            Right
        }

        public ExpressionOperator(int precedence, Association assoc, bool allowUnary, Func<ExpressionToken, ExpressionToken, int, ExpressionToken> evaluate)
        {
            Precedence = precedence;
            Assoc = assoc;
            Evaluate = evaluate;
            AllowUnary = allowUnary;
        }

        public int Precedence { get; }

        public Association Assoc { get; }

        public Func<ExpressionToken, ExpressionToken, int, ExpressionToken> Evaluate { get; }

        public bool AllowUnary { get; }
    }
}
