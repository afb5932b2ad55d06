/*
 * Evaluates the typed values of a small query expression language, where operators and functions
 * receive already-evaluated QueryToken operands and return a QueryToken as the result.
 * QueryComparisons and QueryOperations hold binary handlers shaped (LHS, RHS, Position), which is
 * the delegate type QueryOperator stores beside its precedence and associativity. QueryFunctions
 * handlers take an argument array plus Position instead. Type dispatch switches on the left
 * operand first and then, for a Number, on the right, so mixed Number/Double pairs are read
 * through DblValue. An unsupported type combination or a wrong argument count raises
 * QueryException, whose message starts with the source position, such as "12: Invalid argument
 * count".
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using Solid.Common.Extensions;

namespace Solid.Common
{
    /// <summary>
    /// Boolean, regex and ordering comparisons; each returns a Boolean token at the operator's
    /// Position or throws QueryException naming the operator symbol.
    /// </summary>
    internal static class QueryComparisons
    {
        /// <summary>
        /// Logical AND of two Boolean tokens. Both operands exist before this call, so nothing
        /// short-circuits here; any non-Boolean side, including Null, throws.
        /// </summary>
        internal static QueryToken And(QueryToken LHS, QueryToken RHS, int Position)
        {
            if (LHS.Type == QueryTokenType.Boolean && RHS.Type == QueryTokenType.Boolean)
                return new QueryToken(QueryTokenType.Boolean, Position, (LHS.BoolValue && RHS.BoolValue));
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "and"));
        }

        /// <summary>
        /// Logical OR with the same rules as And. A Number or String operand throws "Position: Type
        /// not supported for or comparison".
        /// </summary>
        internal static QueryToken Or(QueryToken LHS, QueryToken RHS, int Position)
        {
            if (LHS.Type == QueryTokenType.Boolean && RHS.Type == QueryTokenType.Boolean)
                return new QueryToken(QueryTokenType.Boolean, Position, (LHS.BoolValue || RHS.BoolValue));
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "or"));
        }

        /// <summary>
        /// The right operand is the regular expression pattern and the left is the input. So
        /// "abc123" match "\d+" is true, because Regex.IsMatch finds a match anywhere unless the
        /// pattern is anchored with ^ and $. A malformed pattern makes Regex throw
        /// ArgumentException rather than QueryException.
        /// </summary>
        internal static QueryToken Match(QueryToken LHS, QueryToken RHS, int Position)
        {
            if (LHS.Type == QueryTokenType.String && RHS.Type == QueryTokenType.String)
                return new QueryToken(QueryTokenType.Boolean, Position, Regex.IsMatch(LHS.StrValue, RHS.StrValue));
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "match"));
        }

        /// <summary>
        /// Strict greater-than. Number &gt; Number compares NumValue. Number &gt; Double and every
        /// Double-left case compare DblValue on both sides, so the right operand's type is not
        /// checked when the left is Double. A String, Boolean or Null left operand falls through to
        /// the throw.
        /// </summary>
        internal static QueryToken GT(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue > RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue > RHS.DblValue));
                    }
                    // break, not return: a Number left operand with a String, Boolean or Null
                    // right operand leaves the switch and reaches the exception below.
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue > RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, ">"));
        }

        /// <summary>
        /// Same dispatch as GT but with &gt;=. For example, Number 5 &gt;= Double 5.0 takes the
        /// DblValue branch and yields true.
        /// </summary>
        internal static QueryToken GE(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue >= RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue >= RHS.DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue >= RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, ">="));
        }

        /// <summary>
        /// Same dispatch as GT but with &lt;, so only numeric left operands are ordered; strings
        /// cannot be compared with &lt; and throw.
        /// </summary>
        internal static QueryToken LT(QueryToken LHS, QueryToken RHS, int Position)
        {

            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue < RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue < RHS.DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue < RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "<"));
        }

        /// <summary>
        /// Same dispatch as GT but with &lt;=; a Number left with a non-numeric right throws
        /// "Position: Type not supported for &lt;= comparison".
        /// </summary>
        internal static QueryToken LE(QueryToken LHS, QueryToken RHS, int Position)
        {

            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue <= RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue <= RHS.DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue <= RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "<="));
        }

        /// <summary>
        /// Equality. Null equals only Null and is false against anything else, without throwing.
        /// String against Null is false. String against String uses String.Compare with ignoreCase
        /// false, which is case-sensitive but culture-aware, so "A" = "a" is false. Numbers follow
        /// the GT dispatch. Other pairings, such as Number = String or a Boolean on the left,
        /// throw.
        /// </summary>
        internal static QueryToken Equal(QueryToken LHS, QueryToken RHS, int Position)
        {

            switch (LHS.Type)
            {
                // A Null left operand never throws, whatever the right side's type.
                case QueryTokenType.Null:
                    if (RHS.Type == QueryTokenType.Null)
                        return new QueryToken(QueryTokenType.Boolean, Position, true);
                    else
                        return new QueryToken(QueryTokenType.Boolean, Position, false);
                case QueryTokenType.String:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Null:
                            return new QueryToken(QueryTokenType.Boolean, Position, false);
                        case QueryTokenType.String:
                            // String.Compare returns 0 on equality; it compares under the current
                            // culture, so the result for some characters can depend on the
                            // thread's culture.
                            return new QueryToken(QueryTokenType.Boolean, Position, (String.Compare(LHS.StrValue, RHS.StrValue, false) == 0));
                    }
                    // A String compared with a Number or Boolean reaches this break and throws,
                    // while String against Null already returned false above.
                    break;
                // Number against Null is not among the cases, so Number = Null throws, while Null
                // = Number returns false.
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue == RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue == RHS.DblValue));
                    }
                    break;
                // A Double left operand compares the DblValue of both tokens for any right-hand
                // type.
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue == RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "="));
        }

        /// <summary>
        /// Exact negation of Equal's mapping for every pair Equal handles. Null != Null is false,
        /// Null != anything else is true, String != Null is true, and String != String is
        /// case-sensitive. Pairs that Equal rejects throw here as well.
        /// </summary>
        internal static QueryToken NotEqual(QueryToken LHS, QueryToken RHS, int Position)
        {

            switch (LHS.Type)
            {
                case QueryTokenType.Null:
                    if (RHS.Type != QueryTokenType.Null)
                        return new QueryToken(QueryTokenType.Boolean, Position, true);
                    else
                        return new QueryToken(QueryTokenType.Boolean, Position, false);
                case QueryTokenType.String:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Null:
                            return new QueryToken(QueryTokenType.Boolean, Position, true);
                        case QueryTokenType.String:
                            return new QueryToken(QueryTokenType.Boolean, Position, (String.Compare(LHS.StrValue, RHS.StrValue, false) != 0));
                    }
                    break;
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.NumValue != RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue != RHS.DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Boolean, Position, (LHS.DblValue != RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} comparison", Position, "!="));
        }
    }

    /// <summary>
    /// Error type for query evaluation failures; the messages built in this file put the source
    /// position first. It is marked Serializable and has the standard constructor set, so instances
    /// can be serialized and rebuilt.
    /// </summary>
    [Serializable]
    public class QueryException : Exception
    {
        public QueryException() { }
        public QueryException(string Message) : base(Message) { }
        public QueryException(string Message, Exception Inner) : base(Message, Inner) { }
        /// <summary>
        /// Deserialization constructor the runtime calls when rebuilding a serialized exception; it
        /// needs this exact signature for the Serializable pattern.
        /// </summary>
        protected QueryException(System.Runtime.Serialization.SerializationInfo Info, System.Runtime.Serialization.StreamingContext Context)
            : base(Info, Context) { }

        /// <summary>
        /// Adds no data beyond the base class. The explicit null check raises ArgumentNullException
        /// naming Info before the base call runs.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo Info, System.Runtime.Serialization.StreamingContext Context)
        {
            if (Info == null)
                throw new ArgumentNullException("Info");

            base.GetObjectData(Info, Context);
        }
    }

    /// <summary>
    /// Built-in functions. Each one takes the evaluated argument tokens and the call's Position,
    /// checks the argument count first, and then returns a result token. Several read StrValue,
    /// NumValue or DblValue without checking the token type, so QueryToken decides how other types
    /// are read.
    /// </summary>
    public static class QueryFunctions
    {
        /// <summary>
        /// Takes no arguments and returns a new random GUID string in the default "D" format: 36
        /// lowercase hex characters with hyphens. Each call gives a different value, so results are
        /// not repeatable between evaluations.
        /// </summary>
        public static QueryToken Uuid(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 0)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string val = Guid.NewGuid().ToString();

            return new QueryToken(QueryTokenType.String, 0, val);
        }

        /// <summary>
        /// Needs two numeric arguments. Number,Number gives a Number through NumValue.
        /// Number,Double or any Double first argument gives a Double through DblValue, so min(3,
        /// 2.5) returns Double 2.5. Strings and other types throw.
        /// </summary>
        public static QueryToken Min(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            switch (Arguments[0].Type)
            {
                case QueryTokenType.Number:
                    switch (Arguments[1].Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, Math.Min(Arguments[0].NumValue, Arguments[1].NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, Math.Min(Arguments[0].DblValue, Arguments[1].DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, Math.Min(Arguments[0].DblValue, Arguments[1].DblValue));
            }

            throw new QueryException(String.Format("{0}: Type not supported", Position));
        }


        /// <summary>
        /// Mirror of Min using Math.Max: max(3, 4) is Number 4, and max(3.0, 4) is Double 4 because
        /// the first argument is Double.
        /// </summary>
        public static QueryToken Max(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            switch (Arguments[0].Type)
            {
                case QueryTokenType.Number:
                    switch (Arguments[1].Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, Math.Max(Arguments[0].NumValue, Arguments[1].NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, Math.Max(Arguments[0].DblValue, Arguments[1].DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, Math.Max(Arguments[0].DblValue, Arguments[1].DblValue));
            }

            throw new QueryException(String.Format("{0}: Type not supported", Position));
        }

        /// <summary>
        /// Needs a single String argument, upper-cased with ToUpper under the current culture. A
        /// non-String argument throws rather than being converted.
        /// </summary>
        public static QueryToken Upper(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            return new QueryToken(QueryTokenType.String, Position, Arguments[0].StrValue.ToUpper());
        }

        /// <summary>
        /// Lower-case counterpart of Upper, with the same culture-dependent casing and the same
        /// String-only check.
        /// </summary>
        public static QueryToken Lower(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            return new QueryToken(QueryTokenType.String, Position, Arguments[0].StrValue.ToLower());
        }

        /// <summary>
        /// Returns the second argument only when the first is Null; otherwise the first token comes
        /// back as is, with its own position. Neither argument is type-checked, so coalesce(null,
        /// 5) yields Number 5.
        /// </summary>
        public static QueryToken Coalesce(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Null)
                return Arguments[1];
            return Arguments[0];
        }

        /// <summary>
        /// A String argument is returned untouched. Any other type is rewrapped as a String token
        /// from its StrValue at this call's Position, so how numbers print is decided by
        /// QueryToken's StrValue.
        /// </summary>
        public static QueryToken Str(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.String)
                return Arguments[0];
            return new QueryToken(QueryTokenType.String, Position, Arguments[0].StrValue);
        }

        /// <summary>
        /// substr(source, start, count) clamps start into [0, source length] and cuts count to the
        /// characters left. For "hello", 1, 3: start is 1, length is min(4, 3) = 3, and the result
        /// is "ell". A start of 9 clamps to 5 and gives "". A negative count stays negative, and
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static QueryToken SubStr(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 3)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string source = Arguments[0].StrValue;
            // NumValue is cast to int before clamping; clamping to the length keeps Substring's
            // start index valid even for large starts.
            int start = Math.Min(Math.Max((int)Arguments[1].NumValue, 0), source.Length);
            int length = Math.Min(source.Length - start, (int)Arguments[2].NumValue);
            return new QueryToken(QueryTokenType.String, Position, source.Substring(start, length));
        }

        /// <summary>
        /// Returns the first n characters, with n clamped to [0, length]. So left("hello", 3) is
        /// "hel", left("hello", 9) is "hello", and left("hello", -2) is "".
        /// </summary>
        public static QueryToken Left(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string source = Arguments[0].StrValue;
            int length = Math.Min(source.Length, Math.Max((int)Arguments[1].NumValue, 0));
            return new QueryToken(QueryTokenType.String, Position, source.Substring(0, length));
        }

        /// <summary>
        /// Returns the last n characters, with n clamped to [0, length], taken from index length -
        /// n. So right("hello", 2) is Substring(3, 2), which is "lo"; an n larger than the string
        /// returns it whole.
        /// </summary>
        public static QueryToken Right(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string source = Arguments[0].StrValue;
            int length = Math.Min(Math.Max((int)Arguments[1].NumValue, 0), source.Length);
            return new QueryToken(QueryTokenType.String, Position, source.Substring(source.Length - length, length));
        }

        /// <summary>
        /// padl(text, width, fill) pads on the left to a total width, using only the first
        /// character of the fill string, so padl("7", 3, "0") gives "007". A width at or below the
        /// length returns the text unchanged. An empty fill string makes StrValue[0] throw
        /// IndexOutOfRangeException, and a negative width makes PadLeft throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static QueryToken PadL(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 3)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            return new QueryToken(QueryTokenType.String, Position, Arguments[0].StrValue.PadLeft((int)Arguments[1].NumValue, Arguments[2].StrValue[0]));
        }

        /// <summary>
        /// Right-padding counterpart of PadL, with the same first-character and width rules:
        /// padr("ab", 4, "-") gives "ab--".
        /// </summary>
        public static QueryToken PadR(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 3)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            return new QueryToken(QueryTokenType.String, Position, Arguments[0].StrValue.PadRight((int)Arguments[1].NumValue, Arguments[2].StrValue[0]));
        }

        /// <summary>
        /// Returns a Number argument unchanged; otherwise builds a new Number token from NumValue,
        /// so any conversion from Double or String happens inside QueryToken.
        /// </summary>
        public static QueryToken Int(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Number)
                return Arguments[0];
            return new QueryToken(QueryTokenType.Number, Position, Arguments[0].NumValue);
        }

        /// <summary>
        /// Same body as Int, under a second function name.
        /// </summary>
        public static QueryToken Long(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Number)
                return Arguments[0];
            return new QueryToken(QueryTokenType.Number, Position, Arguments[0].NumValue);
        }

        /// <summary>
        /// Returns a Double argument unchanged; otherwise builds a new Double token from DblValue.
        /// </summary>
        public static QueryToken Float(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Double)
                return Arguments[0];
            return new QueryToken(QueryTokenType.Double, Position, Arguments[0].DblValue);
        }

        /// <summary>
        /// Same body as Float, under a second function name.
        /// </summary>
        public static QueryToken Double(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Double)
                return Arguments[0];
            return new QueryToken(QueryTokenType.Double, Position, Arguments[0].DblValue);
        }

        /// <summary>
        /// replace(text, pattern, replacement) treats the pattern as a regular expression and
        /// replaces every match; the replacement may use $1-style group references. For example,
        /// replace("a1b22", "\d+", "#") gives "a#b#". Each argument must be a String, and a wrong
        /// type reports that argument's own position and index, such as "7: Invalid parameter type
        /// (1)".
        /// </summary>
        public static QueryToken Replace(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 3)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Invalid parameter type (0)", Arguments[0].Position));

            if (Arguments[1].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Invalid parameter type (1)", Arguments[1].Position));

            if (Arguments[2].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Invalid parameter type (2)", Arguments[2].Position));

            string val = Regex.Replace(Arguments[0].StrValue, Arguments[1].StrValue, Arguments[2].StrValue);

            return new QueryToken(QueryTokenType.String, Position, val);
        }

        /// <summary>
        /// round(value, digits) uses Math.Round, whose default midpoint rule rounds to even:
        /// round(2.5, 0) is 2 and round(3.5, 0) is 4. Digits outside 0 to 15 make Math.Round throw
        /// ArgumentOutOfRangeException. The result is a Double.
        /// </summary>
        public static QueryToken Round(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            double val = Math.Round(Arguments[0].DblValue, System.Convert.ToInt32(Arguments[1].NumValue));

            return new QueryToken(QueryTokenType.Double, Position, val);
        }

        /// <summary>
        /// Returns the smallest whole number not below the value, as a Double: ceil(2.1) is 3.0 and
        /// ceil(-2.1) is -2.0.
        /// </summary>
        public static QueryToken Ceil(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            double val = Math.Ceiling(Arguments[0].DblValue);

            return new QueryToken(QueryTokenType.Double, Position, val);
        }

        /// <summary>
        /// Returns the largest whole number not above the value, as a Double: floor(2.9) is 2.0 and
        /// floor(-2.1) is -3.0.
        /// </summary>
        public static QueryToken Floor(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            double val = Math.Floor(Arguments[0].DblValue);

            return new QueryToken(QueryTokenType.Double, Position, val);
        }

        /// <summary>
        /// Formats a timestamp as an ISO 8601 round-trip string using the "o" format and the
        /// invariant culture. A Double argument goes through DblValue.ToDateTime; every other type
        /// goes through NumValue.ToDateTime, and those extensions define how the number maps to a
        /// date. The "o" output has seven fractional-second digits and a trailing offset, Z or
        /// nothing, depending on the DateTime's Kind.
        /// </summary>
        public static QueryToken IsoDate(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type == QueryTokenType.Double)
            {
                string value = Arguments[0].DblValue.ToDateTime().ToString("o", CultureInfo.InvariantCulture);
                return new QueryToken(QueryTokenType.String, Position, value);
            }
            else
            {
                string value = Arguments[0].NumValue.ToDateTime().ToString("o", CultureInfo.InvariantCulture);
                return new QueryToken(QueryTokenType.String, Position, value);
            }
        }

        /// <summary>
        /// Returns the year of the date that NumValue.ToDateTime produces, as a Number. Unlike
        /// IsoDate, a Double argument is also read through NumValue; Month, Day, Hour, Minute and
        /// Second below follow the same pattern.
        /// </summary>
        public static QueryToken Year(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Year;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the month number, 1 to 12, of the converted date.
        /// </summary>
        public static QueryToken Month(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Month;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the day of the month, 1 to 31, of the converted date.
        /// </summary>
        public static QueryToken Day(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Day;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the hour, 0 to 23, of the converted date.
        /// </summary>
        public static QueryToken Hour(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Hour;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the minute, 0 to 59, of the converted date.
        /// </summary>
        public static QueryToken Minute(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Minute;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the second, 0 to 59, of the converted date; fractional seconds are dropped.
        /// </summary>
        public static QueryToken Second(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().Second;
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Returns the ISO 8601 week number through the ToIso8601WeekOfYear extension; under that
        /// standard, the week containing the year's first Thursday is week 1.
        /// </summary>
        public static QueryToken Week(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            long value = (long) Arguments[0].NumValue.ToDateTime().ToIso8601WeekOfYear();
            return new QueryToken(QueryTokenType.Number, Position, value);
        }

        /// <summary>
        /// Reads a process environment variable by name. For an undefined variable,
        /// GetEnvironmentVariable returns null, and that null is wrapped in a String token rather
        /// than a Null token, so Coalesce does not replace it.
        /// </summary>
        public static QueryToken Env(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            string value = Environment.GetEnvironmentVariable(Arguments[0].StrValue);
            return new QueryToken(QueryTokenType.String, Position, value);
        }

        /// <summary>
        /// Hashes the string through the ToHashString extension with the algorithm name "SHA1";
        /// that extension decides the text encoding and output format. Sha256, Sha384 and Sha512
        /// below differ only in the name passed.
        /// </summary>
        public static QueryToken Sha1(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            string value = Arguments[0].StrValue.ToHashString("SHA1");
            return new QueryToken(QueryTokenType.String, Position, value);
        }

        public static QueryToken Sha256(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            string value = Arguments[0].StrValue.ToHashString("SHA256");
            return new QueryToken(QueryTokenType.String, Position, value);
        }

        public static QueryToken Sha384(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            string value = Arguments[0].StrValue.ToHashString("SHA384");
            return new QueryToken(QueryTokenType.String, Position, value);
        }

        public static QueryToken Sha512(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 1)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            if (Arguments[0].Type != QueryTokenType.String)
                throw new QueryException(String.Format("{0}: Type not supported", Position));

            string value = Arguments[0].StrValue.ToHashString("SHA512");
            return new QueryToken(QueryTokenType.String, Position, value);
        }


        /// <summary>
        /// Takes no arguments and returns the machine-wide application data folder from
        /// Environment.GetFolderPath, passed through FixSlash.
        /// </summary>
        public static QueryToken CommonAppData(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 0)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string value = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).FixSlash();

            return new QueryToken(QueryTokenType.String, 0, value);
        }

        /// <summary>
        /// Takes no arguments and returns the user home from AppConstants.GetUserHome, passed
        /// through FixSlash.
        /// </summary>
        public static QueryToken UserHome(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 0)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string value = AppConstants.GetUserHome().FixSlash();

            return new QueryToken(QueryTokenType.String, 0, value);
        }

        /// <summary>
        /// Returns the Documents folder (SpecialFolder.MyDocuments) through FixSlash. GetFolderPath
        /// returns an empty string when the platform has no such folder.
        /// </summary>
        public static QueryToken UserDocuments(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 0)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string value = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).FixSlash();

            return new QueryToken(QueryTokenType.String, 0, value);
        }

        /// <summary>
        /// Returns the Desktop folder the same way; it is an empty string before FixSlash if the
        /// platform has none.
        /// </summary>
        public static QueryToken UserDesktop(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length != 0)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).FixSlash();

            return new QueryToken(QueryTokenType.String, 0, value);
        }

        /// <summary>
        /// Joins two or more String segments with Path.Combine, which uses the platform separator
        /// and drops earlier segments when a later one is rooted. For example, pathjoin("a", "b")
        /// gives "a/b" on Unix, but pathjoin("a", "/b") gives "/b". A non-String segment throws
        /// with the call's position, not the segment's.
        /// </summary>
        public static QueryToken PathJoin(QueryToken[] Arguments, int Position)
        {
            if (Arguments.Length < 2)
                throw new QueryException(String.Format("{0}: Invalid argument count", Position));

            string[] arguments = new string[Arguments.Length];
            for (int i = 0; i < Arguments.Length; i ++) {
                if (Arguments[i].Type != QueryTokenType.String)
                    throw new QueryException(String.Format("{0}: Type not supported", Position));
                arguments[i] = Arguments[i].StrValue;
            }

            string value = System.IO.Path.Combine(arguments);

            return new QueryToken(QueryTokenType.String, 0, value);
        }
    }

    /// <summary>
    /// Arithmetic handlers with the same (LHS, RHS, Position) shape as the comparisons, so both can
    /// back QueryOperator.Evaluate. The result type follows the operands: Number with Number stays
    /// Number, and any Double path gives a Double.
    /// </summary>
    class QueryOperations
    {
        /// <summary>
        /// Add also concatenates, so "ab" + "cd" is "abcd". String + Number is not converted; it
        /// reaches the throw.
        /// </summary>
        internal static QueryToken Add(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.String:
                    if (RHS.Type == QueryTokenType.String)
                        return new QueryToken(QueryTokenType.String, Position, LHS.StrValue + RHS.StrValue);
                    break;
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, LHS.NumValue + RHS.NumValue);
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue + RHS.DblValue);
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue + RHS.DblValue);
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "add"));
        }

        /// <summary>
        /// Subtraction works on numbers only. Number - Number uses NumValue; a Double right after a
        /// Number left, or any Double left, uses DblValue.
        /// </summary>
        internal static QueryToken Sub(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, LHS.NumValue - RHS.NumValue);
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue - RHS.DblValue);
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue - RHS.DblValue);
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "subtract"));
        }

        /// <summary>
        /// Multiplication with the same dispatch: 6 * 7 is Number 42, and 6 * 0.5 is Double 3.
        /// </summary>
        internal static QueryToken Mul(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, LHS.NumValue * RHS.NumValue);
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue * RHS.DblValue);
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue * RHS.DblValue);
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "multiply"));
        }

        /// <summary>
        /// Division. With two Numbers it uses NumValue division; for integer values this truncates
        /// toward zero (7 / 2 gives 3) and throws DivideByZeroException on a zero divisor. A Double
        /// path gives floating division, where x / 0.0 yields infinity or NaN instead of throwing.
        /// </summary>
        internal static QueryToken Div(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, LHS.NumValue / RHS.NumValue);
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue / RHS.DblValue);
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue / RHS.DblValue);
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "divide"));
        }

        /// <summary>
        /// Remainder with the same dispatch. The sign follows the left operand, so -7 % 3 is -1,
        /// while 7.5 % 2 takes the Double path and gives 1.5.
        /// </summary>
        internal static QueryToken Mod(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, LHS.NumValue % RHS.NumValue);
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue % RHS.DblValue);
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, LHS.DblValue % RHS.DblValue);
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "mod"));
        }

        /// <summary>
        /// Power through Math.Pow, which always computes in double. For two Numbers the result is
        /// cast to long, truncating toward zero: 2 ^ 10 gives 1024, but 2 ^ -1 gives 0.5, stored as
        /// 0. A Double path keeps the double result.
        /// </summary>
        internal static QueryToken Pow(QueryToken LHS, QueryToken RHS, int Position)
        {
            switch (LHS.Type)
            {
                case QueryTokenType.Number:
                    switch (RHS.Type)
                    {
                        case QueryTokenType.Number:
                            return new QueryToken(QueryTokenType.Number, Position, (long)Math.Pow(LHS.NumValue, RHS.NumValue));
                        case QueryTokenType.Double:
                            return new QueryToken(QueryTokenType.Double, Position, Math.Pow(LHS.DblValue, RHS.DblValue));
                    }
                    break;
                case QueryTokenType.Double:
                    return new QueryToken(QueryTokenType.Double, Position, Math.Pow(LHS.DblValue, RHS.DblValue));
            }
            throw new QueryException(String.Format("{0}: Type not supported for {1} operation", Position, "pow"));
        }
    }

    /// <summary>
    /// Bundles what an evaluator needs about one binary operator: its precedence, its
    /// associativity, a unary flag and the handler that computes its value.
    /// </summary>
    public class QueryOperator
    {
        /// <summary>
        /// Under the usual convention, Left groups a - b - c as (a - b) - c, and Right groups a ^ b
        /// ^ c as a ^ (b ^ c).
        /// </summary>
        public enum Association
        {
            Left,
            Right
        }

        public int Precedence { get; }
        public Association Assoc { get; }
        /// <summary>
        /// The handler uses the (LHS, RHS, Position) signature shared by QueryComparisons and
        /// QueryOperations, so a method such as QueryOperations.Add can be passed directly as a
        /// method group.
        /// </summary>
        public Func<QueryToken, QueryToken, int, QueryToken> Evaluate { get; }
        public bool AllowUnary { get; }

        /// <summary>
        /// Stores the four values unchanged; all properties are get-only, so an operator cannot
        /// change after construction.
        /// </summary>
        public QueryOperator(int Precedence, Association Assoc, bool AllowUnary, Func<QueryToken, QueryToken, int, QueryToken> Evaluate)
        {
            this.Precedence = Precedence;
            this.Assoc = Assoc;
            this.Evaluate = Evaluate;
            this.AllowUnary = AllowUnary;
        }
    }
}
