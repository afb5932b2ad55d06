/*
 * Deep-merges two values, typically trees of string-keyed dictionaries and lists. ToObject
 * dispatches on the pair's types. Two dictionaries go to ToDictionary, which merges key by key and
 * calls back into ToObject for each value. Two lists go to ToList. Anything else is settled by
 * MergeFlags.Overwrite (right wins) or kept from the left. The creator delegate picks the
 * dictionary type used when one side is copied whole; nested calls always use DefaultCreate. For
 * example, {a:1, b:{x:1}} merged with {b:{y:2}, a:2} gives {a:1, b:{x:1, y:2}}, or a:2 with
 * Overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

#nullable enable

namespace Solid.Common
{
    public class Merge
    {
        public delegate IDictionary<string, object> mergeCreateDelegate(IDictionary<string, object> original, StringComparer comparer);

        public static IDictionary<string, object> DefaultCreate(IDictionary<string, object> original, StringComparer comparer)
        {
            return new Dictionary<string, object>(original, comparer);
        }

        public static IDictionary<string, object> OrderedCreate(IDictionary<string, object> original, StringComparer comparer)
        {
            return new OrderedDictionary<string, object>(original, comparer);
        }

        public static IDictionary<string, object>? ToDictionary(IDictionary<string, object>? lhs,
            IDictionary<string, object>? rhs, MergeFlags flags, StringComparer comparer = null, mergeCreateDelegate creator = null)
        {
            creator = creator ?? DefaultCreate;

            if (rhs == null)
            {
                // With one side null the other is copied through creator, so the caller never gets
                // back either input dictionary.
                return lhs == null ? null : creator(lhs, comparer);
            }

            if (lhs == null)
            {
                return creator(rhs, comparer);
            }

            // A right-hand Dictionary whose comparer is not this exact comparer instance is first
            // recopied with creator.
            if (rhs is Dictionary<string, object> d && !ReferenceEquals(d.Comparer, comparer))
            {
                rhs = creator(rhs, comparer);
            }

            // When both sides exist the result is always a plain Dictionary, whatever creator is;
            // a null comparer gives the default string comparer.
            var result = new Dictionary<string, object>(lhs, comparer!);

            foreach (var entry in rhs)
            {
                // A key missing on the left leaves o null, so ToObject returns the right value,
                // copied if it is a dictionary.
                result.TryGetValue(entry.Key, out var o);
                result[entry.Key] = ToObject(o, entry.Value, flags, comparer!);
            }

            return result;
        }

        public static List<object>? ToList(List<object>? lhs, List<object>? rhs, MergeFlags flags)
        {
            if (rhs == null)
            {
                // Unlike the dictionary path, lists are returned as they are, not copied.
                return lhs;
            }

            if (lhs == null)
            {
                return rhs;
            }

            // Append builds a new list sized to both counts and copies the left then the right
            // items by span, leaving both inputs unchanged; [1,2] and [3] give [1,2,3].
            if (flags.HasFlag(MergeFlags.ListAppend))
            {
                List<object> result;
                var l = lhs!;
                var r = rhs!;

                // Preallocate capacity to avoid resizing
                var newCount = l.Count + r.Count;
                result = new List<object>(newCount);
                CollectionsMarshal.SetCount(result, newCount);
                var resultSpan = CollectionsMarshal.AsSpan(result);

                // Copy the elements from List1
                Span<object> list1Span = CollectionsMarshal.AsSpan(l);
                list1Span.CopyTo(resultSpan.Slice(0, list1Span.Length));

                var dstOffset = list1Span.Length;

                // Copy the elements from List2
                Span<object> list2Span = CollectionsMarshal.AsSpan(r);
                list2Span.CopyTo(resultSpan.Slice(dstOffset, list2Span.Length));

                return result;
            }

            if (flags.HasFlag(MergeFlags.Overwrite))
            {
                return rhs;
            }

            return lhs;
        }

        public static object? ToObject(object? lhs, object? rhs, MergeFlags flags, StringComparer comparer = null, mergeCreateDelegate creator = null)
        {
            creator = creator ?? DefaultCreate;

            if (rhs == null)
            {
                if (lhs is IDictionary<string, object> d)
                {
                    return creator(d, comparer!);
                }

                return lhs;
            }
            else if (lhs == null)
            {
                if (rhs is IDictionary<string, object> d)
                {
                    return creator(d, comparer!);
                }

                return rhs;
            }

            if (lhs is IDictionary<string, object> l)
            {
                if (rhs is IDictionary<string, object> r)
                {
                    return ToDictionary(l, r, flags, comparer, null);
                }
            }
            else if (lhs is List<object> ll)
                if (rhs is List<object> lr)
                {
                    return ToList(ll!, lr!, flags);
                }

            if (flags.HasFlag(MergeFlags.Overwrite))
            {
                return rhs;
            }

            return lhs;
        }
    }
}
