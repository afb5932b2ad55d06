using System.Diagnostics.Contracts;

namespace Solid.MachO;

/// <summary>
/// Certificate distinguished name
/// </summary>
public class DistinguishedName
{
    /// <summary>
    /// Gets the attribute value.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="attributeName">Name of the attribute.</param>
    /// <returns></returns>
    public static string? GetAttributeValue(string name, string attributeName)
    {
        // Matching is ordinal and case-sensitive, unlike Part.IsNamed; the first match wins, and
        // null means no part matched.
        foreach (var part in Parse(name))
        {
            if (part.Name == attributeName)
                return part.Value;
        }

        return default;
    }

    /// <summary>
    /// Parses the specified name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public static IEnumerable<Part> Parse(string name)
    {
        int nameOffset = 0;
        int valueOffset = 0;
        int strOffset = 0;

        int index = -1;
        bool isNamePart = true;
        bool inQuote = false;

        // Names over 50 characters or values over 200 overflow these buffers and throw
        // IndexOutOfRangeException.
        char[] namePart = new char[50];
        char[] valuePart = new char[200];

        while (strOffset < name.Length)
        {
            var c = name[strOffset++];
            // Quotes count only in the value part and are dropped, so O="Bar, Inc" gives the value
            // Bar, Inc.
            if (!isNamePart && c == '"')
            {
                // Toggle inQuote
                inQuote = !inQuote;
                continue;
            }

            if (!inQuote)
            {
                if (c == '\\')
                {
                    // Copy the escape and the next character to the value
                    valuePart[valueOffset++] = c;
                    // A backslash as the final character reads past the end of the string and
                    // throws.
                    valuePart[valueOffset++] = name[strOffset++];
                    continue;
                }
                else if (c == '=')
                {
                    // A later '=' outside quotes is dropped, so A=b=c gives the value bc.
                    isNamePart = false;
                    inQuote = false;
                    continue;
                }
                else if (c == ',')
                {
                    isNamePart = true;
                    var n = new string(namePart, 0, nameOffset);
                    var v = new string(valuePart, 0, valueOffset);

                    // Always yield in this order
                    yield return new Part(n, v, ++index);

                    inQuote = false;
                    nameOffset = valueOffset = 0;
                    continue;
                }

            }

            // Not whitespace OR not first char
            if (!isNamePart || nameOffset != 0 || !char.IsWhiteSpace(c))
            {
                if (isNamePart)
                    namePart[nameOffset++] = c;
                else
                    valuePart[valueOffset++] = c;
            }
        }

        // Leftovers
        {
            // The last part is always yielded, so empty input gives one empty part with index 0.
            var n = new string(namePart, 0, nameOffset);
            var v = new string(valuePart, 0, valueOffset);

            // Always yield in this order
            yield return new Part(n, v, ++index);
        }
    }

    /// <summary>
    /// The Name-Value pair for a certificate's distinguished name part.
    /// </summary>
    public struct Part
    {
        public Part(string name, string value, int index = -1)
        {
            Name = name;
            Value = value;
            Index = index;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public int Index { get; private set; }

        [Pure]
        public readonly bool IsNamed(string name)
            => string.Equals(name, Name, StringComparison.OrdinalIgnoreCase);
    }
}
