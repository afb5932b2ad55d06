/*
 * Compares arrays by length and then element by element with the default comparer for T, and
 * hashes them consistently with that.
 */
namespace Solid.Common;

public sealed class ArrayEqualityComparer<T> : IEqualityComparer<T[]>
{
    private static readonly EqualityComparer<T> elementComparer = EqualityComparer<T>.Default;

    public bool Equals(T[]? first, T[]? second)
    {
        if (ReferenceEquals(first, second)) return true;
        if (first is null || second is null) return false;
        if (first.Length != second.Length) return false;

        for (int i = 0; i < first.Length; i++)
        {
            if (!elementComparer.Equals(first[i], second[i]))
                return false;
        }
        return true;
    }

    public int GetHashCode(T[]? array)
    {
        if (array is null) return 0;

        // Combines element hashes as hash*31+h, wrapping on overflow; the int array [1, 2] gives
        // (17*31+1)*31+2 = 16370, and a null array hashes to 0.
        int hash = 17; // Prime seed
        foreach (T item in array)
        {
            unchecked
            {
                hash = (hash * 31) + elementComparer.GetHashCode(item!);
            }
        }
        return hash;
    }
}
