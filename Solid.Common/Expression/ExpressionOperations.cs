/*
 * Binary operators for the expression evaluator. Each takes left and right tokens plus the source
 * position, which is used for the result and for errors. Dispatch is on the left operand's type:
 * Number with Number stays a long, Number with Double becomes a double, and a Double on the left
 * always computes in double through the right token's DblValue. Combinations that are not handled
 * throw ExpressionException with the position. ValueLookup indexes into lists and dictionaries and
 * returns Null tokens for misses rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solid.Common.Expression
{
    internal class ExpressionOperations
    {
        /// <summary>
        /// Examples: "a" + "b" gives "ab", 2 + 3 gives Number 5, and 2 + 1.5 gives Double 3.5. A
        /// String with a number, or a Number with a String, throws.
        /// </summary>
        internal static ExpressionToken Add(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            // concat string
            // sum numeric
            switch (lhs.Type)
            {
                case ExpressionTokenType.String:
                    if (rhs.Type == ExpressionTokenType.String)
                        return new ExpressionToken(ExpressionTokenType.String, position, lhs.StrValue + rhs.StrValue);
                    // A String on the left with any other right type breaks out to the throw
                    // below.
                    break;

                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, lhs.NumValue + rhs.NumValue);

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue + rhs.DblValue);
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue + rhs.DblValue);
            }
            throw new ExpressionException("Type not supported for add operation", position);
        }

        /// <summary>
        /// Same dispatch as Add without string support: 5 - 7 gives Number -2, and 5 - 0.5 gives
        /// Double 4.5.
        /// </summary>
        internal static ExpressionToken Sub(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            // subtract numeric
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, lhs.NumValue - rhs.NumValue);

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue - rhs.DblValue);
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue - rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for subtract operation", position);
        }

        /// <summary>
        /// Number times Number multiplies longs: 4 * 3 gives 12. Any Double operand gives a double
        /// result.
        /// </summary>
        internal static ExpressionToken Mul(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, lhs.NumValue * rhs.NumValue);

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue * rhs.DblValue);
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue * rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for multiply operation", position);
        }

        /// <summary>
        /// Integer division truncates: 7 / 2 gives 3, and a Number divided by Number 0 throws
        /// DivideByZeroException. The double paths follow IEEE rules, so 1.0 / 0 gives infinity.
        /// </summary>
        internal static ExpressionToken Div(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, lhs.NumValue / rhs.NumValue);

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue / rhs.DblValue);
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue / rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for divide operation", position);
        }

        /// <summary>
        /// The remainder takes the sign of the left operand: -7 % 2 gives -1, and 7.5 % 2 gives
        /// 1.5.
        /// </summary>
        internal static ExpressionToken Mod(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, lhs.NumValue % rhs.NumValue);

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue % rhs.DblValue);
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, lhs.DblValue % rhs.DblValue);
            }

            throw new ExpressionException("Type not supported for mod operation", position);
        }

        /// <summary>
        /// Number to a Number power is computed in double and then cast to long, so 2 ^ 10 gives
        /// 1024 but 2 ^ -1 gives 0 because 0.5 is truncated.
        /// </summary>
        internal static ExpressionToken Pow(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            switch (lhs.Type)
            {
                case ExpressionTokenType.Number:

                    switch (rhs.Type)
                    {
                        case ExpressionTokenType.Number:
                            return new ExpressionToken(ExpressionTokenType.Number, position, (long)Math.Pow(lhs.NumValue, rhs.NumValue));

                        case ExpressionTokenType.Double:
                            return new ExpressionToken(ExpressionTokenType.Double, position, Math.Pow(lhs.DblValue, rhs.DblValue));
                    }

                    break;

                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, Math.Pow(lhs.DblValue, rhs.DblValue));
            }

            throw new ExpressionException("Type not supported for pow operation", position);
        }

        /// <summary>
        /// A Null or String on the left yields Null instead of an error, so a chain of lookups
        /// through a missing value ends as Null. Every other left type throws.
        /// </summary>
        internal static ExpressionToken ValueLookup(ExpressionToken lhs, ExpressionToken rhs, int position)
        {
            // portfolio.holdings[0]
            // portfolio["holdings"][0]
            // portfolio.holdings[0]["portfolioItem"]

            // @portfolio = {
            //    "holdings": [{
            //        "portfolioItem": {
            //            "value": "Wad and Cottons Cream 'N' Tan Polypropylene Carpet (11.5 Ft. X 9 Ft.)"
            //        }
            //    }]
            //}

            switch (lhs.Type)
            {
                case ExpressionTokenType.Null:
                case ExpressionTokenType.String:
                    return new ExpressionToken(ExpressionTokenType.Null, position);

                case ExpressionTokenType.List:

                    var list = lhs.Value as IList;
                    // The index goes through NumValue, which floors Double and dotted String
                    // values, so 1.9 reads element 1. Values outside the int range throw
                    // OverflowException.
                    var index = Convert.ToInt32(rhs.NumValue);

                    // Negative or out-of-range indexes give Null, e.g. index 3 on a two-element
                    // list.
                    if (index >= 0 && index < list.Count)
                    {
                        return ExpressionToken.FromObject(list[index], position);
                    }
                    else
                    {
                        return new ExpressionToken(ExpressionTokenType.Null, position);
                    }

                case ExpressionTokenType.Object:

                    object val;
                    // The key is the right token's StrValue, so a Number 0 looks up the key "0". A
                    // missing key gives Null.
                    if ((lhs.Value as IDictionary<string, object>).TryGetValue(rhs.StrValue, out val))
                    {
                        return ExpressionToken.FromObject(val, position);
                    }
                    else
                    {
                        return new ExpressionToken(ExpressionTokenType.Null, position);
                    }
            }

            throw new ExpressionException("Type not supported for dot notation lookup operation", position);
        }
    }
}
