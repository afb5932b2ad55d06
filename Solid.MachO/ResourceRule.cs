/*
 * Holds one CodeResources rule and converts it to and from its plist form. FromKeyValuePair reads
 * a rule and ToDictionary writes it. IsMatch tests a resource path against the rule's regular
 * expression, which is compiled once in the constructor, so an invalid pattern throws when the
 * rule is built.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Solid.MachO
{
    /// <summary>
    /// A CodeResources rule: a regular expression on the resource path ('/' separated) and how matching files are sealed.
    /// A plain rule (value) is written as &lt;true/&gt;, the others as a dictionary.
    /// </summary>
    public class ResourceRule
    {
        public string Expression;
        public bool Value;
        public bool Optional;
        public bool Omit;
        public double Weight;
        public bool Nested;

        private readonly Regex regex;

        public ResourceRule(string expression, bool value = false, bool optional = false, bool omit = false, double weight = 1, bool nested = false)
        {
            Expression = expression;
            Value = value;
            Optional = optional;
            Omit = omit;
            Weight = weight;
            Nested = nested;
            regex = new Regex(expression);
        }

        public bool IsMatch(ResourceFile file)
        {
            // Regex.IsMatch finds a match anywhere in the path unless the pattern is anchored.
            // Backslashes become '/' so Windows paths match patterns written with '/'.
            return regex.IsMatch(file.RelativePath.Replace('\\', '/'));
        }

        public Dictionary<string, object> ToDictionary()
        {
            if (Value)
            {
                // Only the omit flag is kept for a plain rule; Optional, Weight and Nested are not
                // written.
                return new Dictionary<string, object> { { "omit", Omit } };
            }

            var dict = new Dictionary<string, object>();
            if (Nested)
            {
                dict.Add("nested", true);
            }
            if (Omit)
            {
                dict.Add("omit", true);
            }
            if (Optional)
            {
                dict.Add("optional", true);
            }
            // Weight is always written for dictionary rules, and it is 1 when it was never set.
            dict.Add("weight", Weight);
            return dict;
        }

        public static ResourceRule FromKeyValuePair(KeyValuePair<string, object> pair)
        {
            if (pair.Value is Dictionary<string, object> dict)
            {
                return new ResourceRule(pair.Key,
                    optional: dict.TryGetValue("optional", out var optional) && (bool)optional,
                    omit: dict.TryGetValue("omit", out var omit) && (bool)omit,
                    weight: dict.TryGetValue("weight", out var weight) ? Convert.ToDouble(weight) : 1,
                    nested: dict.TryGetValue("nested", out var nested) && (bool)nested);
            }
            // A non-dictionary value makes a plain rule whose omit is the inverse of that value,
            // so a false value gives omit true.
            return new ResourceRule(pair.Key, true, omit: !Convert.ToBoolean(pair.Value));
        }
    }
}
