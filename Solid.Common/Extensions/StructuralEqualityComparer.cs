/*
 * An IEqualityComparer<T> that delegates to StructuralComparisons.StructuralEqualityComparer, so
 * arrays and other IStructuralEquatable values compare and hash by their elements rather than by
 * reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solid.Common.Extensions
{
    public class StructuralEqualityComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            return StructuralComparisons.StructuralEqualityComparer.Equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(obj);
        }

        private static StructuralEqualityComparer<T> DefaultComparer;

        public static StructuralEqualityComparer<T> Default
        {
            get
            {
                // Created lazily without a lock; the instances hold no state, so extra ones from
                // racing first calls behave alike.
                return DefaultComparer ?? (DefaultComparer = new StructuralEqualityComparer<T>());
            }
        }   
    }
}
