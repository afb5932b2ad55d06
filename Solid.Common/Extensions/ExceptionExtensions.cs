/*
 * Turns an exception into an ordered dictionary of plain values for logging or JSON output. The
 * fixed entries come first: the trimmed message, the full type name and the stack-trace lines.
 * Selected public properties found by reflection are then merged in. Inner exceptions are
 * converted recursively, either from the members of an AggregateException or from the single
 * InnerException. The static Debug switch is shared by every caller and widens the reflected
 * properties to include inherited ones.
 */
namespace Solid.Common.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.Json;

    public static class ExceptionExtensions {
        /// <summary>
        /// Keeps only non-null properties that System.Text.Json can serialize and that are value
        /// types, non-empty strings, Uris or string-keyed dictionaries; other reference types are
        /// dropped even when they serialize.
        /// </summary>
        private static IDictionary<string, object> PropertiesToDictionary(object source) {
            var propDictionary = new OrderedDictionary<string, object>();

            // In debug mode, include inherited properties
            //
            var flags = BindingFlags.Instance | BindingFlags.Public;
            if (!Debug) {
                // Without Debug, DeclaredOnly limits the scan to properties declared on the
                // concrete exception type, so members inherited from base exception classes are
                // left out.
                flags |= BindingFlags.DeclaredOnly;
            }

            var properties = source.GetType().GetProperties(flags);
            for (var i = 0; i < properties.Length; i++) {
                var propInfo = properties[i];

                // These names are produced by ToDictionary itself; the match ignores case.
                if (Array.FindIndex(skipProperties, name => name.Equals(propInfo.Name, StringComparison.OrdinalIgnoreCase)) >= 0) {
                    continue;
                }

                // Indexers need arguments and cannot be read with a null index list.
                if (propInfo.GetIndexParameters().Length > 0) {
                    continue;
                }

                var value = propInfo.GetValue(source, null);
                if (value == null) {
                    continue;
                }

                // A trial serialization skips values that System.Text.Json throws on; the
                // resulting string is discarded.
                try {
                    JsonSerializer.Serialize(value);
                } catch (Exception) {
                    continue;
                }

                if (propInfo.PropertyType.IsValueType) {
                    propDictionary.Add(propInfo.Name, value);
                } else if (propInfo.PropertyType == typeof(string)) {
                    var str = (string)value;
                    if (!string.IsNullOrEmpty(str)) {
                        propDictionary.Add(propInfo.Name, str);
                    }
                    continue;
                } else if (propInfo.PropertyType == typeof(Uri)) {
                    propDictionary.Add(propInfo.Name, value);
                } else if (value is IDictionary<string, string> || value is IDictionary<string, object>) {
                    propDictionary.Add(propInfo.Name, value);
                }
            }

            return propDictionary;
        }

        /// <summary>
        /// Process-wide setting, read on every PropertiesToDictionary call, so it affects all
        /// conversions made after it changes.
        /// </summary>
        public static bool Debug { get; set; } = false;
        public static IDictionary<string, object> ToDictionary(this Exception ex) {
            IDictionary<string, object> dictionary = new OrderedDictionary<string, object>();

            if (!string.IsNullOrEmpty(ex.Message)) {
                dictionary.Add("ErrorMessage", ex.Message.Trim());
            }

            // The full type name, e.g. System.InvalidOperationException.
            dictionary.Add("ErrorType", $"{ex.GetType()}");

            var stackList = new List<string>();

            if (ex.StackTrace != null) {
                // Each stack-frame line becomes its own trimmed list entry, so the trace
                // serializes as an array rather than one long string.
                foreach (var stack in ex.StackTrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)) {
                    stackList.Add(stack.Trim());
                }
            }
            if (stackList.Count > 0) {
                dictionary.Add("StackTrace", stackList);
            }

            // Exception-type specific properties can be included.
            //
            dictionary = Merge.ToDictionary(dictionary, PropertiesToDictionary(ex), MergeFlags.None, null, Merge.OrderedCreate);

            var exceptions = new List<IDictionary<string, object>>();

            if (ex is AggregateException aggregateEx) {
                var flatExceptions = aggregateEx.Flatten().InnerExceptions;
                // A flattened aggregate with one member is replaced entirely by that member's
                // dictionary, dropping the aggregate's own message and trace; with two or more
                // members, each becomes one entry in InnerExceptions.
                if (flatExceptions.Count == 1) {
                    return ToDictionary(flatExceptions[0]);
                }

                foreach (var innerException in flatExceptions) {
                    exceptions.Add(ToDictionary(innerException));
                }
            }

            // For other exceptions, or an aggregate with no members, the single InnerException is
            // converted, so a chain A→B→C nests as A.InnerExceptions[0].InnerExceptions[0].
            if (exceptions.Count == 0 && ex.InnerException != null) {
                exceptions.Add(ToDictionary(ex.InnerException));
            }

            if (exceptions.Count > 0) {
                dictionary.Add("InnerExceptions", exceptions);
            }

            return dictionary;
        }

        private static readonly string[] skipProperties = [ "InnerException", "StackTrace", "Message" ];
    }
}
