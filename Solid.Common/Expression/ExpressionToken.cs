/*
 * Value type for one expression token: its kind, raw Value, source Position and an ArgCount.
 * Values are stored raw and converted on each read by StrValue, DblValue, NumValue and BoolValue,
 * so a token's typed view follows Convert rules rather than the constructor used. FromObject maps
 * data values into tokens, and ToObject maps scalar tokens back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;

namespace Solid.Common.Expression
{
    public struct ExpressionToken
    {
        /// <summary>
        /// o must be non-null because GetType is called on it. Floating types count as numeric too,
        /// which is why FromObject checks IsFloatType first.
        /// </summary>
        public static bool IsNumericType(object o)
        {
            switch (System.Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;

                default:
                    return false;
            }
        }

        public static bool IsFloatType(object o)
        {
            switch (System.Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Object tokens come back as an empty string, and List, String and other kinds come back
        /// as Convert.ToString of their value.
        /// </summary>
        public static object ToObject(ExpressionToken token)
        {
            switch (token.Type)
            {
                case ExpressionTokenType.Null:
                    return null;

                case ExpressionTokenType.Boolean:
                    return token.BoolValue;

                case ExpressionTokenType.Number:
                    return token.NumValue;

                case ExpressionTokenType.Double:
                    return token.DblValue;

                default:
                    return token.StrValue;
            }
        }

        /// <summary>
        /// The order of checks matters: dictionaries before lists, and floats before other numbers,
        /// since IsNumericType also accepts floats.
        /// </summary>
        public static ExpressionToken FromObject(object value, int position)
        {
            if (value == null)
            {
                return new ExpressionToken(ExpressionTokenType.Null, position);
            }

            if (value is IDictionary<string, object>)
            {
                return new ExpressionToken(ExpressionTokenType.Object, position, value as IDictionary<string, object>);
            }

            if (value is IList)
            {
                return new ExpressionToken(ExpressionTokenType.List, position, value as IList);
            }

            // Numbers are stored as their ToString text: a double 1.5 becomes a Double token
            // holding "1.5", and DblValue converts it back on read. Decimal and float take this
            // path too.
            if (IsFloatType(value))
            {
                return new ExpressionToken(ExpressionTokenType.Double, position, value.ToString());
            }

            if (IsNumericType(value))
            {
                return new ExpressionToken(ExpressionTokenType.Number, position, value.ToString());
            }

            // Any other value, including a bool, becomes a String token; true becomes "True".
            return new ExpressionToken(ExpressionTokenType.String, position, value.ToString());
        }

        public ExpressionTokenType Type { get; }

        public object Value { get; }

        public int Position { get; }

        /// <summary>
        /// The only settable member; every constructor starts it at 0.
        /// </summary>
        public int ArgCount { get; set; }

        /// <summary>
        /// Null and Object tokens read as empty text, so string operations and dictionary keys
        /// never see a dictionary's type name.
        /// </summary>
        public readonly string StrValue => (Type == ExpressionTokenType.Null) || (Type == ExpressionTokenType.Object) ? string.Empty : Convert.ToString(Value);

        /// <summary>
        /// Converts on every read: a Null value gives 0, and non-numeric text throws
        /// FormatException.
        /// </summary>
        public readonly double DblValue => Convert.ToDouble(Value);

        public readonly long NumValue
        {
            get
            {
                switch (Type)
                {
                    case ExpressionTokenType.Double:
                        // Flooring rounds toward negative infinity: -1.5 gives -2, not -1.
                        return Convert.ToInt64(Math.Floor(DblValue));

                    case ExpressionTokenType.String:
                        // Only String tokens get this treatment: "3.7" floors to 3, while "42"
                        // falls through to Convert.ToInt64 and gives 42.
                        if (StrValue.Contains('.'))
                        {
                            return Convert.ToInt64(Math.Floor(Convert.ToDouble(StrValue)));
                        }
                        break;

                    default:
                        break;
                }

                // Number tokens from FromObject hold strings such as "5", which convert here. A
                // Null value gives 0.
                return Convert.ToInt64(Value);
            }
        }

        /// <summary>
        /// Strings convert only from "True" or "False" in any letter case; other text throws
        /// FormatException.
        /// </summary>
        public readonly bool BoolValue => Convert.ToBoolean(Value);

        /// <summary>
        /// The type argument is not checked against the value; callers pair them, as FromObject
        /// does by storing numbers as text under Number and Double.
        /// </summary>
        public ExpressionToken(ExpressionTokenType type, int position, double value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position, long value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position, string value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position, bool value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position, IList value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position, IDictionary<string, object> value)
        {
            Type = type;
            Position = position;
            Value = value;
            this.ArgCount = 0;
        }

        public ExpressionToken(ExpressionTokenType type, int position)
        {
            Type = type;
            Position = position;
            Value = null;
            this.ArgCount = 0;
        }

        /// <summary>
        /// Stores the operator itself as Value, so the scalar readers do not apply to tokens made
        /// this way.
        /// </summary>
        public ExpressionToken(ExpressionTokenType type, int position, ExpressionOperator op)
        {
            Type = type;
            Position = position;
            Value = op;
            this.ArgCount = 0;
        }
    }
}
