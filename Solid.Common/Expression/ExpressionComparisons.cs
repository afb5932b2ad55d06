/*
 * Implements the binary comparison and logical operators of the expression language on operands
 * that are already evaluated ExpressionTokens. Each method checks the Type of its operands and
 * reads the matching accessor: BoolValue, NumValue, DblValue, StrValue or Value. It wraps the .NET
 * result in a new Boolean token stamped with the position passed in. Type pairs a method does not
 * accept raise an ExpressionException that carries that same position. The methods share no state
 * and can be called in any order.
 */
namespace Solid.Common.Expression
{
    using System;

    internal static class ExpressionComparisons
    {
        /// <summary>
        /// Both operands arrive already evaluated, so this only combines two Boolean values. Any
        /// other type on either side, including Null, throws instead of counting as false.
        /// </summary>
        internal static ExpressionToken And(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            if (lhs.Type == ExpressionTokenType.Boolean && rhs.Type == ExpressionTokenType.Boolean)
            {
                return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.BoolValue && rhs.BoolValue);
            }

            throw new ExpressionException("Type not supported for and comparison", position);
        }

        /// <summary>
        /// Same rule as And: only Boolean with Boolean is accepted, and a Null or Number operand
        /// throws.
        /// </summary>
        internal static ExpressionToken Or(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            if (lhs.Type == ExpressionTokenType.Boolean && rhs.Type == ExpressionTokenType.Boolean)
            {
                return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.BoolValue || rhs.BoolValue);
            }

            throw new ExpressionException("Type not supported for or comparison", position);
        }

        /// <summary>
        /// The left string is the input and the right string is the regular expression. The pattern
        /// is searched anywhere in the input unless it is anchored, so "abc" against "b" gives true
        /// and against "^b" gives false. An invalid pattern makes Regex.IsMatch throw an
        /// ArgumentException, which is not wrapped in ExpressionException.
        /// </summary>
        internal static ExpressionToken Match(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            if (lhs.Type == ExpressionTokenType.String && rhs.Type == ExpressionTokenType.String)
            {
                return new ExpressionToken(ExpressionTokenType.Boolean, position, System.Text.RegularExpressions.Regex.IsMatch(lhs.StrValue, rhs.StrValue));
            }

            throw new ExpressionException("Type not supported for match comparison", position);
        }

        /// <summary>
        /// Two Numbers compare their NumValue. Number with Double, and any Double on the left,
        /// compare through DblValue on both tokens. With a Double on the left the right side's type
        /// is not checked here, so the result depends on what its DblValue yields. A Number on the
        /// left with a non-numeric right side reaches the exception.
        /// </summary>
        internal static ExpressionToken GT(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.NumValue > rhs.NumValue);
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue > rhs.DblValue);
                    }

                    // break, rather than return, sends right-hand types other than Number and
                    // Double to the exception below.
                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue > rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for > comparison", position);
        }

        /// <summary>
        /// Same type rules as GT, using &gt;= instead of &gt;.
        /// </summary>
        internal static ExpressionToken GE(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.NumValue >= rhs.NumValue);
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue >= rhs.DblValue);
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue >= rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for >= comparison", position);
        }

        /// <summary>
        /// Same type rules as GT, using &lt; instead of &gt;.
        /// </summary>
        internal static ExpressionToken LT(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.NumValue < rhs.NumValue);
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue < rhs.DblValue);
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue < rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for < comparison", position);
        }

        /// <summary>
        /// Same type rules as GT, using &lt;= instead of &gt;.
        /// </summary>
        internal static ExpressionToken LE(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.NumValue <= rhs.NumValue);
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue <= rhs.DblValue);
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue <= rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for <= comparison", position);
        }

        /// <summary>
        /// With Null on the left, any right type is accepted and the answer is true only for
        /// another Null. A String on the left accepts String or Null. A Number on the left accepts
        /// only Number or Double. So Number = Null throws, while Null = Number yields false.
        /// </summary>
        internal static ExpressionToken Equal(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Null:
                    if (rhs.Type == ExpressionTokenType.Null)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, true);
                    }
                    else
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                    }

                case ExpressionTokenType.String:
                    if (rhs.Type == ExpressionTokenType.String)
                    {
                        // string.Compare without options is case-sensitive and follows the current
                        // culture's comparison rules, not a plain ordinal match.
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, string.Compare(lhs.StrValue, rhs.StrValue) == 0);
                    }
                    else if (rhs.Type == ExpressionTokenType.Null)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                    }

                    break;
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.NumValue == rhs.NumValue);
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue == rhs.DblValue);
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, lhs.DblValue == rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for = comparison", position);
        }

        /// <summary>
        /// Mirror image of Equal with each result negated and the same accepted type pairs, so any
        /// pair that makes Equal throw makes this throw too. For example, Null != "x" is true and
        /// Null != Null is false.
        /// </summary>
        internal static ExpressionToken NotEqual(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Null:
                    if (rhs.Type != ExpressionTokenType.Null)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, true);
                    }
                    else
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                    }

                case ExpressionTokenType.String:
                    if (rhs.Type == ExpressionTokenType.String)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, string.Compare(lhs.StrValue, rhs.StrValue) != 0);
                    }
                    else if (rhs.Type == ExpressionTokenType.Null)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, true);
                    }

                    break;
                case ExpressionTokenType.Number:
                    if (rhs.Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, !(lhs.NumValue == rhs.NumValue));
                    }
                    else if (rhs.Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, !(lhs.DblValue == rhs.DblValue));
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Boolean, position, !(lhs.DblValue == rhs.DblValue));
            }

            throw new ExpressionException("Type not supported for != comparison", position);
        }

        /// <summary>
        /// Membership test with the container on the right. A Null container gives false for any
        /// left value, a String container means a substring search, and a List container means an
        /// element search. Any other right-hand type, such as Number, throws.
        /// </summary>
        internal static ExpressionToken In(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (rhs.Type)
            {
                case ExpressionTokenType.Null:
                    {
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                    }

                case ExpressionTokenType.String:
                    {
                        // rhs is the string that may contain lhs as subsrting
                        if (lhs.Type != ExpressionTokenType.String)
                        {
                            // A non-string needle never matches inside a string, so 3 in "a3"
                            // gives false rather than an error.
                            return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                        }

                        // String.Contains is an ordinal, case-sensitive search: "ell" in "hello"
                        // is true and "ELL" in "hello" is false. An empty left string is contained
                        // in every string.
                        bool contains = rhs.StrValue.Contains(lhs.StrValue);
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, contains);
                    }

                case ExpressionTokenType.List:
                    {
                        // rhs should be a list (or compatible IList)
                        var rhsList = rhs.Value as System.Collections.IList;
                        // The left token is turned into a plain object once. Each list item is
                        // then compared with it after both are brought to a common numeric kind,
                        // because boxed Equals only matches values of the same runtime type.
                        var lhsValue = ExpressionToken.ToObject(lhs);
                        foreach (object item in rhsList)
                        {
                            object rhsValue = item;
                            object lhsValue2 = lhsValue;
                            // Items that IsFloatType accepts are compared as double. The left
                            // value is converted to double too, when IsNumericType accepts it.
                            if (ExpressionToken.IsFloatType(item))
                            {
                                rhsValue = Convert.ToDouble(item);
                                if (ExpressionToken.IsNumericType(lhsValue))
                                {
                                    lhsValue2 = Convert.ToDouble(lhsValue);
                                }
                            }
                            else if (ExpressionToken.IsNumericType(item))
                            {
                                // Other numeric items become Int64. A floating left value becomes
                                // Int64 only when its fractional part is zero. So 3.0 in [1, 2, 3]
                                // finds the item 3 as an Int64, while 3.5 stays a double and never
                                // equals an Int64 item.
                                rhsValue = Convert.ToInt64(item);
                                if (ExpressionToken.IsFloatType(lhsValue))
                                {
                                    double d = Convert.ToDouble(lhsValue);
                                    // The tolerance is double.Epsilon * 100, a subnormal value, so
                                    // in practice only an exactly integral double passes this
                                    // test.
                                    if (Math.Abs(d % 1) <= double.Epsilon * 100)
                                    {
                                        lhsValue2 = Convert.ToInt64(d);
                                    }
                                }
                            }

                            // The first equal item ends the search with true. Non-numeric items
                            // such as strings are compared by Equals as they are.
                            if (rhsValue.Equals(lhsValue2))
                            {
                                return new ExpressionToken(ExpressionTokenType.Boolean, position, true);
                            }
                        }

                        // An empty list, or no matching item, gives false.
                        return new ExpressionToken(ExpressionTokenType.Boolean, position, false);
                    }

                default:
                    throw new ExpressionException("Type not supported for in comparison", position);
            }
        }
    }
}
