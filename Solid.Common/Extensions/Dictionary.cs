namespace Solid.Common.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class Dictionary {
        public static bool Equals<TKey, TValue>(IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second) {
            // The same reference, including both null, counts as equal.
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null || first.Count != second.Count) return false;
            // Counts already match, so checking each key of first in second is enough.
            return first.All(kv => second.TryGetValue(kv.Key, out var value) && Equals(kv.Value, value));
        }

        /// <summary>
        /// Copies the entries of 'source' into 'target'; an existing key is replaced only when 'overwrite' is set.
        /// </summary>
        public static void Merge<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source, bool overwrite = true) {
            if (source == null) return;
            foreach (var kv in source) {
                // With overwrite false, existing keys win and only missing keys are added.
                if (overwrite || !target.ContainsKey(kv.Key))
                    target[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// LogMessage.FilterDictionary as an extension; 'compress' drops null and empty values.
        /// </summary>
        public static IDictionary<string, object> FilterDictionary(this IDictionary<string, object> info, Logging.LogOutputFlags outputFlags, bool compress) {
            var result = Logging.LogMessage.FilterDictionary(info, outputFlags, true, false);
            if (compress) {
                // Keys are collected into a list first because removing while enumerating result
                // would throw.
                foreach (var key in result.Where(kv => kv.Value == null || (kv.Value is string s && s.Length == 0)).Select(kv => kv.Key).ToList())
                    result.Remove(key);
            }
            return result;
        }

        public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new() {
            // The new instance is stored, so later calls with the key return the same object.
            if (!dictionary.TryGetValue(key, out var value))
                dictionary[key] = value = new TValue();
            return value;
        }
    }
}
