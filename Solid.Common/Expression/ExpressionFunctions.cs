/*
 * Provides the built-in functions of the expression language. Each function is a static method
 * that takes the already evaluated argument tokens plus the call's position and returns a token.
 * Every method first checks the argument count, and many also check argument types. Failures throw
 * an ExpressionException with either the call position or the offending argument's own position.
 * Values are read through the token accessors StrValue, NumValue, DblValue and Value, so functions
 * without type checks rely on those accessors to convert. The functions keep no state between
 * calls.
 */
namespace Solid.Common.Expression
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using Solid.Common.Extensions;

    public static class ExpressionFunctions
    {
        /// <summary>
        /// Takes no arguments and returns a new random GUID in its default hyphenated 36-character
        /// form. The result token is created at position 0 rather than at the call position.
        /// </summary>
        public static ExpressionToken Uuid(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 0)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var guid = Guid.NewGuid().ToString();
            return new ExpressionToken(ExpressionTokenType.String, 0, guid);
        }

        /// <summary>
        /// Splits the first argument on a one-character delimiter, keeping empty fields, so "a,,b"
        /// split on "," yields ["a", "", "b"]. A Null input gives an empty list. The String case
        /// stores the string[] from String.Split as the List value, which Join and In can read
        /// because arrays implement IList.
        /// </summary>
        public static ExpressionToken Split(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[1].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Invalid parameter type (1)", arguments[1].Position);
            }

            var delimiter = arguments[1].StrValue;
            // Empty and multi-character delimiters are rejected, so delimiter[0] below is always
            // the whole delimiter.
            if (delimiter.Length != 1)
            {
                throw new ExpressionException("Delimiter must be a single character", arguments[1].Position);
            }

            switch (arguments[0].Type)
            {
                case ExpressionTokenType.Null:
                    return new ExpressionToken(ExpressionTokenType.List, position, new List<object>());
                case ExpressionTokenType.String:
                    return new ExpressionToken(ExpressionTokenType.List, position, arguments[0].StrValue.Split(delimiter[0]));
                default:
                    throw new ExpressionException("Invalid parameter type (0)", arguments[0].Position);
            }
        }

        /// <summary>
        /// Joins list items with a one-character delimiter, calling ToString on each item. Strings
        /// are accepted, but any other enumerable item, such as a nested list, throws. A Null first
        /// argument gives an empty string.
        /// </summary>
        public static ExpressionToken Join(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length < 2 || arguments.Length > 3)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[1].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Invalid parameter type (1)", arguments[1].Position);
            }

            var delimiter = arguments[1].StrValue;
            if (delimiter.Length != 1)
            {
                throw new ExpressionException("Delimiter must be a single character", arguments[1].Position);
            }

            string escape = null;
            if (arguments.Length > 2)
            {
                string chars = arguments[2].StrValue;
                if (chars.Length != 1)
                {
                    throw new ExpressionException("Escape must be a single character", arguments[2].Position);
                }

                // escape becomes the escape character followed by the delimiter, so every
                // delimiter inside an item gets prefixed. For example, items "a,b" and "c" joined
                // with "," and escape "\" give "a\,b,c".
                escape = chars + delimiter;
            }

            switch (arguments[0].Type)
            {
                case ExpressionTokenType.Null:
                    return new ExpressionToken(ExpressionTokenType.String, position, string.Empty);

                case ExpressionTokenType.List:
                    var sb = new StringBuilder();
                    // first suppresses the delimiter before the first item, so n items get n-1
                    // delimiters.
                    bool first = true;
                    var list = arguments[0].Value as System.Collections.IList;

                    // The two loops differ only in whether each item's text has its delimiters
                    // escaped.
                    if (string.IsNullOrEmpty(escape))
                    {
                        foreach (var item in list)
                        {
                            if (!(item is string) && item is System.Collections.IEnumerable)
                            {
                                throw new ExpressionException("Unsupported item type in join", position);
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                sb.Append(delimiter);
                            }

                            sb.Append(item.ToString());
                        }
                    }
                    else
                    {
                        foreach (var item in list)
                        {
                            if (!(item is string) && item is System.Collections.IEnumerable)
                            {
                                throw new ExpressionException("Unsupported item type in join", position);
                            }

                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                sb.Append(delimiter);
                            }

                            sb.Append(item.ToString().Replace(delimiter, escape));
                        }
                    }

                    return new ExpressionToken(ExpressionTokenType.String, position, sb.ToString());
                default:
                    throw new ExpressionException("Invalid parameter type (0)", arguments[0].Position);
            }
        }

        /// <summary>
        /// The result kind follows the operands. Two Numbers give a Number, while Number with
        /// Double, or any Double first argument, give a Double read through DblValue. For example,
        /// Min(3, 2.5) is the Double 2.5. A non-numeric first argument, or a Number with a
        /// non-numeric second argument, throws.
        /// </summary>
        public static ExpressionToken Min(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            switch (arguments[0].Type)
            {
                case ExpressionTokenType.Number:
                    if (arguments[1].Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Number, position, Math.Min(arguments[0].NumValue, arguments[1].NumValue));
                    }
                    else if (arguments[1].Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Double, position, Math.Min(arguments[0].DblValue, arguments[1].DblValue));
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, Math.Min(arguments[0].DblValue, arguments[1].DblValue));
            }

            throw new ExpressionException("Type not supported", position);
        }

        /// <summary>
        /// Same type rules as Min, so Max(2, 7) stays the Number 7 and Max(2, 7.5) becomes the
        /// Double 7.5.
        /// </summary>
        public static ExpressionToken Max(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            switch (arguments[0].Type)
            {
                case ExpressionTokenType.Number:
                    if (arguments[1].Type == ExpressionTokenType.Number)
                    {
                        return new ExpressionToken(ExpressionTokenType.Number, position, Math.Max(arguments[0].NumValue, arguments[1].NumValue));
                    }
                    else if (arguments[1].Type == ExpressionTokenType.Double)
                    {
                        return new ExpressionToken(ExpressionTokenType.Double, position, Math.Max(arguments[0].DblValue, arguments[1].DblValue));
                    }

                    break;
                case ExpressionTokenType.Double:
                    return new ExpressionToken(ExpressionTokenType.Double, position, Math.Max(arguments[0].DblValue, arguments[1].DblValue));
            }

            throw new ExpressionException("Type not supported", position);
        }

        /// <summary>
        /// String.ToUpper follows the current culture's casing rules.
        /// </summary>
        public static ExpressionToken Upper(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToUpper());
        }

        public static ExpressionToken Lower(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            // ToLowerInvariant lowercases with invariant-culture rules, whatever the current
            // culture is.
            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToLowerInvariant());
        }

        /// <summary>
        /// Returns the first argument unless its type is Null. In that case the second argument is
        /// returned as it is, keeping its own position. An empty string is not Null, so it is kept.
        /// </summary>
        public static ExpressionToken Coalesce(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return arguments[0].Type == ExpressionTokenType.Null ? arguments[1] : arguments[0];
        }

        /// <summary>
        /// A String argument is returned unchanged. Any other type is wrapped through its StrValue
        /// accessor, so the text for a number or Null is whatever StrValue produces.
        /// </summary>
        public static ExpressionToken Str(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type == ExpressionTokenType.String)
            {
                return arguments[0];
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue);
        }

        /// <summary>
        /// The start is clamped into 0..length and the count is cut to the characters left. For
        /// "hello" with start 1 and count 10, start stays 1 and the count becomes min(4, 10) = 4,
        /// giving "ello". A start of -3 becomes 0, and a start of 9 becomes 5 with a count of 0,
        /// giving an empty string. A negative count reaches Substring, which throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ExpressionToken SubStr(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 3)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var s = arguments[0].StrValue;
            var start = Math.Min(Math.Max((int)arguments[1].NumValue, 0), s.Length);
            var length = Math.Min(s.Length - start, (int)arguments[2].NumValue);

            return new ExpressionToken(ExpressionTokenType.String, position, s.Substring(start, length));
        }

        /// <summary>
        /// The count is clamped into 0..length: "hello" with 3 gives "hel", with 10 the whole
        /// string, and with -2 an empty string.
        /// </summary>
        public static ExpressionToken Left(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var s = arguments[0].StrValue;
            var len = Math.Min(s.Length, Math.Max((int)arguments[1].NumValue, 0));
            return new ExpressionToken(ExpressionTokenType.String, position, s.Substring(0, len));
        }

        /// <summary>
        /// Takes the last len characters, with len clamped into 0..length. For example, "hello"
        /// with 3 gives Substring(2, 3) = "llo".
        /// </summary>
        public static ExpressionToken Right(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var s = arguments[0].StrValue;

            var len = (int)arguments[1].NumValue;
            len = Math.Min(Math.Max(len, 0), s.Length);

            return new ExpressionToken(ExpressionTokenType.String, position, s.Substring(s.Length - len, len));
        }

        /// <summary>
        /// The second argument is the total width, not the number of pad characters, and only the
        /// first character of the third argument is used. So "7", 3, "0" gives "007", and a string
        /// already that wide comes back unpadded. A negative width makes PadLeft throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ExpressionToken PadL(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 3)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.PadLeft((int)arguments[1].NumValue, arguments[2].StrValue[0]));
        }

        /// <summary>
        /// Same rules as PadL but pads on the right, so "ab", 4, "." gives "ab..".
        /// </summary>
        public static ExpressionToken PadR(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 3)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.PadRight((int)arguments[1].NumValue, arguments[2].StrValue[0]));
        }

        /// <summary>
        /// A Number is returned unchanged, and other types become a Number through NumValue. Long
        /// below behaves the same way, since both produce the single Number kind.
        /// </summary>
        public static ExpressionToken Int(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type == ExpressionTokenType.Number)
            {
                return arguments[0];
            }

            return new ExpressionToken(ExpressionTokenType.Number, position, arguments[0].NumValue);
        }

        public static ExpressionToken Long(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type == ExpressionTokenType.Number)
            {
                return arguments[0];
            }

            return new ExpressionToken(ExpressionTokenType.Number, position, arguments[0].NumValue);
        }

        /// <summary>
        /// A Double is returned unchanged, and other types become a Double through DblValue. Double
        /// below behaves the same way.
        /// </summary>
        public static ExpressionToken Float(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type == ExpressionTokenType.Double)
            {
                return arguments[0];
            }

            return new ExpressionToken(ExpressionTokenType.Double, position, arguments[0].DblValue);
        }

        public static ExpressionToken Double(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type == ExpressionTokenType.Double)
            {
                return arguments[0];
            }

            return new ExpressionToken(ExpressionTokenType.Double, position, arguments[0].DblValue);
        }

        /// <summary>
        /// All three arguments must be strings. The second is a regular expression and the third a
        /// replacement pattern, so every match is replaced and $1-style group references work. For
        /// example, "a1b22", "\d+", "#" gives "a#b#". An invalid pattern throws ArgumentException
        /// from Regex.Replace.
        /// </summary>
        public static ExpressionToken Replace(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 3)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Invalid parameter type (0)", arguments[0].Position);
            }

            if (arguments[1].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Invalid parameter type (1)", arguments[1].Position);
            }

            if (arguments[2].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Invalid parameter type (2)", arguments[2].Position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, Regex.Replace(arguments[0].StrValue, arguments[1].StrValue, arguments[2].StrValue));
        }

        /// <summary>
        /// The result is always a Double. Math.Round with a digit count rounds midpoints to even,
        /// so 2.5 with 0 digits gives 2 and 3.5 gives 4. A digit count outside 0..15 makes
        /// Math.Round throw ArgumentOutOfRangeException.
        /// </summary>
        public static ExpressionToken Round(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return new ExpressionToken(ExpressionTokenType.Double, position, Math.Round(arguments[0].DblValue, Convert.ToInt32(arguments[1].NumValue)));
        }

        /// <summary>
        /// Returns a Double even for whole results: 1.2 gives 2 and -1.2 gives -1.
        /// </summary>
        public static ExpressionToken Ceil(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return new ExpressionToken(ExpressionTokenType.Double, position, Math.Ceiling(arguments[0].DblValue));
        }

        /// <summary>
        /// Returns a Double: -1.5 gives -2 and 1.5 gives 1.
        /// </summary>
        public static ExpressionToken Floor(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            return new ExpressionToken(ExpressionTokenType.Double, position, Math.Floor(arguments[0].DblValue));
        }

        public static ExpressionToken DateIso(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // A Double argument is converted through DblValue and anything else through NumValue,
            // each by its ToDateTime extension. The date is then formatted with the round-trip "o"
            // pattern, an ISO 8601 text with fractional seconds.
            var s = arguments[0].Type == ExpressionTokenType.Double ? arguments[0].DblValue.ToDateTime().ToString("o", CultureInfo.InvariantCulture) : arguments[0].NumValue.ToDateTime().ToString("o", CultureInfo.InvariantCulture);
            return new ExpressionToken(ExpressionTokenType.String, position, s);
        }

        public static ExpressionToken Year(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // The date parts read NumValue only, so a Double argument is first reduced by that
            // accessor before ToDateTime. Month, Day, Hour, Minute and Second below follow the
            // same pattern.
            var n = arguments[0].NumValue.ToDateTime().Year;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Month(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var n = arguments[0].NumValue.ToDateTime().Month;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Day(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var n = arguments[0].NumValue.ToDateTime().Day;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Hour(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var n = arguments[0].NumValue.ToDateTime().Hour;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Minute(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var n = arguments[0].NumValue.ToDateTime().Minute;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Second(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var n = arguments[0].NumValue.ToDateTime().Second;
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Week(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // The week number is whatever the ToIso8601WeekOfYear extension computes for the
            // converted date.
            var n = arguments[0].NumValue.ToDateTime().ToIso8601WeekOfYear();
            return new ExpressionToken(ExpressionTokenType.Number, position, n);
        }

        public static ExpressionToken Env(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            // An unset variable yields an empty string, so an unset variable and one set to empty
            // look the same to the expression.
            var v = Environment.GetEnvironmentVariable(arguments[0].StrValue) ?? string.Empty;
            return new ExpressionToken(ExpressionTokenType.String, position, v);
        }

        public static ExpressionToken Sha1(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            // Hashing is handed to the ToHashString extension with the algorithm name. Sha256,
            // Sha384 and Sha512 below differ only in that name.
            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToHashString("SHA1"));
        }

        public static ExpressionToken Sha256(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToHashString("SHA256"));
        }

        public static ExpressionToken Sha384(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToHashString("SHA384"));
        }

        public static ExpressionToken Sha512(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 1)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            if (arguments[0].Type != ExpressionTokenType.String)
            {
                throw new ExpressionException("Type not supported", position);
            }

            return new ExpressionToken(ExpressionTokenType.String, position, arguments[0].StrValue.ToHashString("SHA512"));
        }

        public static ExpressionToken CommonAppData(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 0)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // Environment.GetFolderPath returns an empty string when the folder is not available,
            // and the result then passes through FixSlash. Like the other folder functions here,
            // the token is given position 0.
            var s = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).FixSlash();

            return new ExpressionToken(ExpressionTokenType.String, 0, s);
        }

        public static ExpressionToken UserHome(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 0)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // The home folder comes from AppConstants.GetUserHome and is normalized by FixSlash,
            // the same as the other folder paths.
            var s = AppConstants.GetUserHome().FixSlash();

            return new ExpressionToken(ExpressionTokenType.String, 0, s);
        }

        public static ExpressionToken UserDocuments(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 0)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // Same pattern as CommonAppData, for the user's documents folder.
            var s = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).FixSlash();

            return new ExpressionToken(ExpressionTokenType.String, 0, s);
        }

        public static ExpressionToken UserDesktop(ExpressionToken[] arguments, int position)
        {
            if (arguments.Length != 0)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            // Same pattern as CommonAppData, for the user's desktop folder.
            var s = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).FixSlash();

            return new ExpressionToken(ExpressionTokenType.String, 0, s);
        }

        public static ExpressionToken PathJoin(ExpressionToken[] arguments, int position)
        {
            // At least two arguments are required, and all of them must be strings. A non-string
            // argument reports the call position rather than its own position.
            if (arguments.Length < 2)
            {
                throw new ExpressionException("Invalid argument count", position);
            }

            var paths = new string[arguments.Length];
            for (var i = 0; i < arguments.Length; i++)
            {
                if (arguments[i].Type != ExpressionTokenType.String)
                {
                    throw new ExpressionException("Type not supported", position);
                }

                paths[i] = arguments[i].StrValue;
            }

            // Path.Combine drops every part before the last rooted argument, so a later absolute
            // path replaces the earlier ones.
            var s = Path.Combine(paths);
            return new ExpressionToken(ExpressionTokenType.String, 0, s);
        }
    }
}
