/*
 * String helpers for query strings, trailing path and URL separators, hashing, hex and base64
 * conversion, case changes, delimited lists, wildcard matching and expression expansion. Many
 * methods are independent one-liners. Wildcard matching has two layers: CompareWildcards sorts
 * masks into accepting ones and '!' exclusions, then hands each test to the recursive
 * CompareWildcard. ExpandExpression runs ExpandExpressionInt outside any expression. That method
 * scans for ExprPrefix and recurses to find the matching ExprPostfix while skipping quoted text.
 * It passes the body to Expression.ExpandString and splices the result back into the same string
 * through its ref parameters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;

using Solid.Common.Expression;

namespace Solid.Common.Extensions
{
    public static class StringExtensions
    {
        public static void AddQueryParam(this StringBuilder query, string key, string value)
        {
            // '&' is prefixed only when the builder already holds text, so the builder should
            // contain just the query pairs. Key and value are URL-encoded: a builder holding
            // "a=1", plus key "b c" and value "x&y", becomes "a=1&b+c=x%26y".
            query.AppendFormat("{0}{1}={2}", query.Length > 0 ? "&" : string.Empty, HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value));
        }

        /// <summary>
        /// Add a trailing Path.DirectorySeparator character to a string. If not empty.
        /// </summary>
        public static string FixSlash(this string path)
        {
            return path.FixSlash(true);
        }

        /// <summary>
        /// Add a trailing Path.DirectorySeparator character to a string. If not empty.
        /// </summary>
        public static string FixSlash(this string path, bool append)
        {
            // An empty path is returned as is in both modes, so it never becomes a bare separator.
            // The path must not be null, because Length is read directly.
            if (path.Length > 0)
            {
                if (append)
                {
                    // Either separator counts as already present, so a path ending in the
                    // alternate separator gains nothing.
                    if (!(path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)))
                    {
                        return path + Path.DirectorySeparatorChar;
                    }
                }
                else
                {
                    // With append false, every trailing separator of either kind is removed, not
                    // just the last one.
                    return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }

            return path;
        }

        /// <summary>
        /// Add a trailing '/' character to a string if not empty.
        /// </summary>
        public static string FixUrlSlash(this string path)
        {
            return path.FixUrlSlash(true);
        }

        /// <summary>
        /// Add a trailing '/' character to a string if not empty.
        /// </summary>
        public static string FixUrlSlash(this string path, bool append)
        {
            // Unlike FixSlash, only '/' is considered, and removal strips a single slash, so "a//"
            // becomes "a/".
            if (path.Length > 0)
            {
                if (append)
                {
                    if (path[^1] != '/')
                    {
                        return path + "/";
                    }
                }
                else if (path[^1] == '/')
                {
                    return path[..^1];
                }
            }

            return path;
        }

        public static string EnsureEnding(this string source, char appendage)
        {
            // The char is added only when missing: "dir" with '/' gives "dir/", while "dir/" is
            // returned as is.
            return source.EndsWith(appendage.ToString()) ? source : source + appendage;
        }

        public static string ForceEnding(this string source, string appendage)
        {
            // Same rule as EnsureEnding, but for a whole string. An empty appendage always counts
            // as present, so the source comes back unchanged.
            return source.EndsWith(appendage) ? source : source + appendage;
        }


        /// <summary>
        /// If string is longer than maxLength, truncate.
        /// </summary>
        public static string Truncate(this string source, int maxLength)
        {
            // maxLength must not be negative, since the range slice would throw. A string already
            // within the limit is returned as the same instance.
            return (source.Length > maxLength) ? source[..maxLength] : source;
        }

        /// <summary>
        /// Strips all diacritics from source text, replacing them with their equivalent non-accented character.
        /// </summary>
        public static string RemoveDiacritics(this string source)
        {
            // Decomposition form D splits a character such as 'é' into 'e' plus a combining
            // accent, which the loop then drops as a NonSpacingMark.
            string normalizedString =  source.Normalize(NormalizationForm.FormD);
            
            StringBuilder stringBuilder = new();
            // Enumerating runes keeps surrogate pairs together, so characters outside the basic
            // plane are copied whole.
            foreach (Rune normalizedRune in normalizedString.EnumerateRunes())
            {
                if (Rune.GetUnicodeCategory(normalizedRune) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(normalizedRune);
                }
            }

            // Recomposing to form C rejoins any remaining sequences. Letters with no canonical
            // decomposition, such as 'ø', pass through unchanged.
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static long ToByteSize(this string source)
        {
            // The text is split into a numeric part (digits and '.') and a letter suffix, and
            // everything else is ignored. For example, "1.5 MB" yields "1.5" and "MB".
            var numeric = string.Empty;
            var suffix = string.Empty;
            foreach (var ch in source)
            {
                if (char.IsNumber(ch) || ch == '.')
                {
                    numeric += ch;
                }
                else if (char.IsLetter(ch))
                {
                    suffix += ch;
                }
            }

            // The invariant culture makes '.' the decimal point whatever the current locale.
            decimal ret = Convert.ToDecimal(numeric, CultureInfo.InvariantCulture);
            // Suffixes compare case-insensitively and use powers of 1024, so "1.5 MB" is 1.5 *
            // 1048576 = 1572864.
            if (string.Compare(suffix, "GB", true) == 0)
            {
                ret *= 1024 * 1024 * 1024;
            }
            else if (string.Compare(suffix, "MB", true) == 0)
            {
                ret *= 1024 * 1024;
            }
            else if (string.Compare(suffix, "KB", true) == 0)
            {
                ret *= 1024;
            }
            else if ((string.Compare(suffix, "B", true) != 0) && (!string.IsNullOrEmpty(suffix)))
            {
                // A bare number or a "B" suffix means bytes; any other suffix, such as "TB",
                // throws.
                throw new ArgumentException("Unable to convert " + source);
            }

            // The cast drops any fraction, so "1.5 B" gives 1.
            return (long)ret;
        }

        public static string ToNoNullString(this char[] chars)
        {
            // Only trailing NUL characters are removed, as in a zero-padded fixed-size buffer.
            // NULs earlier in the array are kept.
            return new string(chars).TrimEnd('\0');
        }

        public static string ToNullString(this string value)
        {
            return value + "\0";
        }

        /// <summary>
        /// The overloads without an Encoding use ASCII, which turns each non-ASCII character into
        /// '?' before hashing. Text with other characters needs an overload taking an Encoding such
        /// as UTF8.
        /// </summary>
        public static string ToMD5String(this string source)
        {
            return source.ToHashString("MD5", Encoding.ASCII);
        }

        public static string ToMD5String(this string source, Encoding encoding)
        {
            return source.ToHashString("MD5", encoding);
        }

        public static string ToSHA1String(this string source)
        {
            return source.ToHashString("SHA1", Encoding.ASCII);
        }

        public static string ToSHA1String(this string source, Encoding encoding)
        {
            return source.ToHashString("SHA1", encoding);
        }

        public static string ToSHA256String(this string source)
        {
            return source.ToHashString("SHA256", Encoding.ASCII);
        }

        public static string ToSHA256String(this string source, Encoding encoding)
        {
            return source.ToHashString("SHA256", encoding);
        }

        public static string ToHashString(this string source, string algorithm)
        {
            return source.ToHashString(algorithm, Encoding.ASCII);
        }

        public static string ToHashString(this string source, string algorithm, Encoding encoding)
        {
            // Every hash overload ends here. The string is encoded to bytes, and the byte-array
            // ToHashString hashes them with the named algorithm.
            return encoding.GetBytes(source).ToHashString(algorithm);
        }

        public static string ToHexString(this string source)
        {
            return source.ToHexString(Encoding.ASCII);
        }

        public static string ToHexString(this string source, Encoding encoding)
        {
            // The text is encoded (ASCII by default), then the byte-array ToHexString formats the
            // bytes.
            return encoding.GetBytes(source).ToHexString();
        }

        public static byte[] ToBytesFromHexString(this string hex)
        {
            // Two hex digits make each byte, read case-insensitively with the high nibble first.
            // An odd final character is ignored because the count is Length / 2, so "0aF" gives
            // the single byte 0x0A.
            int numHexChars = hex.Length / 2, j = 0;
            byte[] toReturn = new byte[numHexChars];
            string sourceDigits = "0123456789ABCDEF";
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            for (int i = 0; i < (numHexChars * 2); i += 2, j++)
            {
                // The upper-cased digit's position in sourceDigits is its value, shifted into the
                // high four bits. The next line ORs in the low four bits, so "FF" gives 15 << 4 |
                // 15 = 255.
                toReturn[j] = (byte)(sourceDigits.IndexOf(char.ToUpper(hex[i])) << 4);
                toReturn[j] |= (byte)(sourceDigits.IndexOf(char.ToUpper(hex[i + 1])));
            }
#pragma warning restore IDE0059 // Unnecessary assignment of a value
            return toReturn;

        }

        public static string ToBase64String(this string source)
        {
            // Text is UTF-8 encoded before base64, and FromBase64String decodes as UTF-8, so the
            // pair round-trips any string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(source));
        }

        public static string FromBase64String(this string source)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(source));
        }

        public static string ToCamelCase(this string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }

            // The leading run of uppercase letters is lowercased and the rest copied unchanged.
            // "FooBar" becomes "fooBar", and "XMLData" becomes "xmldata" because its 'D' still
            // belongs to the uppercase run.
            var builder = new StringBuilder(source.Length + 1);

            for (var i = 0; i < source.Length; ++i)
            {
                var c = source[i];

                if (char.IsUpper(c) && char.IsLetter(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                    continue;
                }

                builder.Append(source[i..]);
                break;
            }

            return builder.ToString();
        }

        public static string ToPascalCase(this string source)
        {
            // Only the first character changes, using the current culture's upper-case rule. Null
            // and empty strings are returned as given.
            return source is null || source.Length == 0 ? source : char.ToUpper(source[0]) + source[1..];
        }

        public static string ToDelimitedString(this List<string> list, char delimiter)
        {
            string text = string.Empty;

            // Each item is trimmed and blank items are skipped, so no empty fields or doubled
            // delimiters appear: [" a", " ", "b "] with ',' gives "a,b".
            foreach (var value in list)
            {
                var val = value.Trim();
                if (val.Length > 0)
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        text += delimiter;
                    }

                    text += val;
                }
            }

            return text;
        }

        public static List<string> FromDelimitedString(this string text, char delimiter)
        {
            var ret = new List<string>();
            // Trimming and dropping blank pieces mirrors ToDelimitedString: " a, ,b" with ','
            // gives ["a", "b"], and an empty text gives an empty list.
            var elements = text.Split(delimiter);
            if (elements.Length == 0)
            {
                return ret;
            }

            foreach (var element in elements)
            {
                var val = element.Trim();
                if (val.Length > 0)
                {
                    ret.Add(val);
                }
            }

            return ret;
        }

        public static StringBuilder AppendLine(this StringBuilder builder, int depth, string line)
        {
            var tabs = string.Empty;

            // Each depth level adds two spaces, so depth 2 gives four; zero or negative depth
            // gives none.
            while (depth > 0)
            {
                tabs += "  ";
                depth--;
            }

            // Every "\r\n" inside line is followed by the same indent, so multi-line text stays
            // aligned. A lone "\n" is not re-indented.
            return builder.AppendLine(tabs + line.Replace("\r\n", "\r\n" + tabs));
        }

        /// <summary>
        /// Compare strings against multiple wildcards.
        /// Each Mask will be evaluated in order until an accepting mask is found.
        /// To remove a match, mask should be prefixed with a !
        /// To specify a '!' explicitely, use \! at the start of the mask.
        /// </summary>
        public static bool CompareWildcards(this string wildString, string[] maskList, bool ignoreCase = true)
        {
            // The result starts false, so an empty mask list matches nothing.
            var result = false;

            var negativeList = new List<string>();
            foreach (var mask in maskList)
            {
                if (mask == "*")
                {
                    // A bare "*" accepts everything, but '!' masks anywhere in the list still
                    // apply.
                    result = true;
                }
                else if (mask.StartsWith('!'))
                {
                    // Exclusions are collected wherever they appear and checked only after an
                    // accepting mask. ["*.txt", "!secret*"] rejects "secret.txt" but accepts
                    // "notes.txt".
                    negativeList.Add(mask);
                }
                else if (!result)
                {
                    // Once a mask has accepted, later positive masks are skipped. A leading "\!"
                    // is cut to "!", so the mask matches a literal '!'.
                    result = wildString.CompareWildcard(mask.StartsWith(@"\!") ? mask[1..] : mask, ignoreCase);
                }
            }

            if (result)
            {
                foreach( var mask in negativeList)
                {
                    // mask[1..] drops the '!' before matching.
                    if (wildString.CompareWildcard(mask[1..], ignoreCase))
                    {
                        return false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compare strings against multiple wildcards, seperated by semicolon
        /// Each Mask will be evaluated in order until an accepting mask is found.
        /// To remove a match, mask should be prefixed with a !
        /// To specify a '!' explicitely, use \! at the start of the mask.
        /// </summary>
        public static bool CompareWildcards(this string wildString, string mask, bool ignoreCase)
        {
            // The split on ';' does no trimming: "*.cs;!*.g.cs" is two masks, but spaces around
            // ';' become part of a mask.
            return wildString.CompareWildcards(mask.Split(';'), ignoreCase);
        }

        /// <summary>
        /// See if a string matches a wildcard (Supports both * and ?)
        /// </summary>
        public static bool CompareWildcard(this string wildString, string mask, bool ignoreCase)
        {
            // Text and mask are walked together. '?' consumes exactly one character, a literal
            // compares one character, and '*' tries every possible remainder recursively.
            var maskIndex = 0;
            var wildIndex = 0;
            while (wildIndex != wildString.Length)
            {
                if (maskIndex > (mask.Length - 1))
                {
                    // Text remains but the mask is used up, so there is no match.
                    return false;
                }


                switch (mask[maskIndex])
                {
                    case '?':
                        break;
                    case '*':
                        // A '*' at the end of the mask matches whatever text is left.
                        if ((maskIndex + 1) == mask.Length)
                        {
                            return true;
                        }

                        // The rest of the mask is tried against each suffix of the text, starting
                        // at the current position so '*' can match nothing. For "abc" against
                        // "a*c", "bc" fails and then "c" matches "c".
                        while (wildIndex != wildString.Length)
                        {
                            if (wildString.Substring(wildIndex).CompareWildcard(mask[(maskIndex + 1)..], ignoreCase))
                            {
                                return true;
                            }

                            wildIndex++;
                        }

                        return false;
                    default:
                        if (!ignoreCase && wildString[wildIndex] != mask[maskIndex])
                        {
                            return false;
                        }

                        // Case-insensitive matching lowercases both characters with the invariant
                        // culture.
                        if (ignoreCase && char.ToLowerInvariant(wildString[wildIndex]) != char.ToLowerInvariant(mask[maskIndex]))
                        {
                            return false;
                        }

                        break;
                }

                wildIndex++;
                maskIndex++;
            }

            // This is reached once the text is used up. The match holds if the mask is also used
            // up or its next character is '*', so "ab" matches "ab*", and an empty text matches
            // only an empty mask or one starting with '*'.
            return (wildIndex == wildString.Length && ((maskIndex == mask.Length || (maskIndex < mask.Length && mask[maskIndex] == '*'))));
        }

        /// <summary>
        /// The scanner matches these markers one character at a time, so "a${{x}}b" holds the
        /// expression body "x".
        /// </summary>
        public static readonly string ExprPrefix = "${{";
        public static readonly string ExprPostfix = "}}";

        /// <summary>
        /// Scans source from sourceIndex and rewrites it in place. Outside an expression it only
        /// looks for ExprPrefix, and each full prefix triggers a recursive call with inExpression
        /// set. The recursive call returns with sourceIndex on the last spliced-in character, so
        /// the caller's increment resumes after it and the expansion is not rescanned. A body with
        /// no closing postfix leaves the text as written.
        /// </summary>
        public static void ExpandExpressionInt(ref string source, ref int sourceIndex, bool inExpression, ExpressionFunctionFlags flags, IDictionary<string, object> variables)
        {
            // Quote state is tracked only inside an expression, so "}}" within a quoted string in
            // the body does not end it.
            var quoteSingle = false;
            var quoteDouble = false;

            int prefixCount = 0;
            int postfixCount = 0;
            int start = sourceIndex;
            while (sourceIndex < source.Length)
            {
                if (inExpression)
                {
                    if (source[sourceIndex] == '"')
                    {
                        quoteDouble = !quoteDouble;
                    }
                    else if (source[sourceIndex] == '\'')
                    {
                        quoteSingle = !quoteSingle;
                    }

                    if (quoteSingle || quoteDouble)
                    {
                        // Inside quotes, both partial marker matches are reset and the character
                        // is skipped, so neither marker can be assembled across a quote.
                        prefixCount = postfixCount = 0;
                        sourceIndex++;
                        continue;
                    }

                    if (source[sourceIndex] == ExprPostfix[postfixCount])
                    {
                        postfixCount++;
                        if (postfixCount >= ExprPostfix.Length)
                        {
                            try
                            {
                                // sourceIndex sits on the final postfix character, so the slice
                                // stops before the whole postfix. For "a${{x}}b", start is 4 and
                                // sourceIndex is 6, so expr is source[4..5], which is "x".
                                var expr = source[start..(sourceIndex - (ExprPostfix.Length - 1))];

                                string expanded = Expression.Expression.ExpandString(flags, expr, variables);
                                // The removal runs from the prefix through the postfix. For
                                // "a${{x}}b", replace is 1 and six characters go, leaving "ab"
                                // before the expansion is inserted at 1.
                                var replace = start - ExprPrefix.Length;
                                source = source.Remove(replace, sourceIndex + 1 - replace);
                                source = source.Insert(replace, expanded);
                                // sourceIndex is left on the last inserted character so the
                                // caller's increment continues after it. An empty expansion leaves
                                // it one before the splice point, which that increment corrects.
                                sourceIndex = replace + expanded.Length - 1;
                            }
                            catch (ExpressionException e)
                            {

                                // The parser reports a position within the body, so start is added
                                // to make it a position within the whole source string.
                                e.Position += start;
                                throw;
                            }
                            break;
                        }
                    }
                    else if( postfixCount > 0)
                    {
                        postfixCount = 0;
                    }
                }

                // Prefix matching also runs inside an expression, so a nested prefix is expanded
                // first and its result becomes part of the enclosing body.
                if (source[sourceIndex] == ExprPrefix[prefixCount])
                {
                    // A backslash directly before a full prefix escapes it: the backslash is
                    // removed and prefixCount stays 0, so "\${{x}}" stays as the literal "${{x}}".
                    if( prefixCount == 0 && sourceIndex > 0 && source[sourceIndex-1] == '\\' && source.AsSpan(sourceIndex).StartsWith(ExprPrefix))
                    {
                        source = source.Remove(sourceIndex-1,1);
                    }
                    else
                    {
                        prefixCount++;
                        if (prefixCount >= ExprPrefix.Length)
                        {
                            prefixCount = 0;
                            // The body starts just past the last prefix character, and that index
                            // becomes the recursive call's start.
                            sourceIndex++;
                            ExpandExpressionInt(ref source, ref sourceIndex, true, flags, variables);
                        }
                    }
                }
                else if (prefixCount > 0)
                {
                    prefixCount = 0;
                }

                sourceIndex++;
            }
        }

        public static string ExpandExpression(this string source)
        {
            // Expands with ExpressionFunctionFlags.Directory and no variables.
            return source.ExpandExpression(ExpressionFunctionFlags.Directory, null);
        }

        public static string ExpandExpression(this string source, ExpressionFunctionFlags flags, IDictionary<string, object> variables)
        {
            // source is a local copy passed by ref, so the caller's string is untouched and the
            // rewritten text is returned.
            ArgumentNullException.ThrowIfNull(source);
            var sourceIndex = 0;
            ExpandExpressionInt(ref source, ref sourceIndex, false, flags, variables);
            return source;
        }

        /// <summary>
        /// Provides an enumerable chunking wrapper for a string
        /// </summary>
        public static IEnumerable<string> Chunk(this string source, int chunkLength)
        {
            // Because this is an iterator method, these argument checks run only when enumeration
            // begins, not when Chunk is called.
            ArgumentNullException.ThrowIfNull(source);
            if (chunkLength <= 0)
            {
                throw new ArgumentException("ChunkLength must be positive.", nameof(chunkLength));
            }

            for (var i = 0; i < source.Length; i += chunkLength)
            {
                // The last chunk holds the remainder: "abcde" with length 2 yields "ab", "cd" and
                // "e". An empty string yields nothing.
                yield return source.Substring(i, Math.Min(chunkLength, source.Length - i));
            }
        }


        /// <summary>
        /// Gets the POSIX parent directory path of a string without normalizing it.
        /// Pure string manipulation: everything before the last '/' is returned exactly as written.
        /// Examples:
        /// "/" -> ""
        /// "/cryptoki/glob.exe" -> "/cryptoki"
        /// "cryptoki/glob.exe" -> "cryptoki"
        /// "/glob.exe" -> "/"
        /// "glob.exe" -> "" (no '/' present)
        /// </summary>
        public static string GetPosixDirectoryName(this string path)
        {
            string s = path;
            // Literal cases
            if (s.Length == 0 || s == "/")
            {
                return string.Empty; // root or empty -> no parent
            }

            // A trailing slash counts as the last '/', so "/a/b/" returns "/a/b" rather than "/a".
            int searchStart = s.Length; // search for '/' within the *full* candidate string

            // If no '/' is found, there is no parent
            int lastSlash = s.LastIndexOf('/', searchStart - 1);
            if (lastSlash < 0)
            {
                return string.Empty; // no parent -> empty string (no normalization)
            }

            // Segment directly under root -> parent is "/"
            if (lastSlash == 0)
            {
                return "/";
            }

            // Strip the last segment (everything from the last '/'), preserving leading characters exactly
            return s[..lastSlash]; // literal prefix, no normalization
        }
    }
}
