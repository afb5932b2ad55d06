/*
 * Extends IDictionary with position-based access: read or replace by index, find a key's index,
 * insert at and remove at a position.
 */
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Solid.Common
{
    public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        TValue this[int index] { get; set; }
        int IndexOf(TKey key);
        void Insert(int index, TKey key, TValue value);
        void RemoveAt(int index);
    }
}
