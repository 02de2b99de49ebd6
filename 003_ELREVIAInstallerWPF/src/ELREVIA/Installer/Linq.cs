namespace ELREVIA.Installer;

public static class Linq
{
    /// <summary>
    /// Returns the maximum value in a generic sequence.
    /// </summary>
    /// <remarks>
    /// Differs from <see cref="Enumerable.Max{T}(IEnumerable{T})"/> in that it returns the default value if the sequence
    /// contains no items, rather than throwing an exception.
    /// </remarks>
    /// <typeparam name="T">The type of the elements of <paramref name="source"/>.</typeparam>
    /// <param name="source">A sequence of values to determine the maximum value of.</param>
    /// <param name="comparer">The <see cref="IComparer{T}"/> to compare values.</param>
    public static T MaxOrDefault<T>(
        this IEnumerable<T> source,
        IComparer<T> comparer)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (comparer is null)
        {
            // The default comparer's Compare is only reached with two or more items, so a type it
            // cannot order fails only then.
            comparer = Comparer<T>.Default;
        }

        IEnumerator<T> e = source.GetEnumerator();
        // The first item seeds the maximum, so a single item is returned without any comparison.
        if (e.MoveNext())
        {
            T currentMax = e.Current;
            while (e.MoveNext())
            {
                // Strict less-than keeps the earliest of equal items: for 3, 5, 5 the first 5 is
                // returned.
                if (comparer.Compare(currentMax, e.Current) < 0)
                {
                    currentMax = e.Current;
                }
            }

            return currentMax;
        }

        // An empty sequence gives default(T), null for classes or 0 for int, so it cannot be told
        // apart from a sequence whose maximum is 0.
        return default!;
    }

    /// <summary>
    /// Returns the maximum value in a generic sequence according to a specified key selector function.
    /// </summary>
    /// <remarks>
    /// Differs from <see cref="Enumerable.MaxBy{TSource, TKey}(IEnumerable{TSource}, Func{TSource, TKey})"/> in that it returns
    /// the default value if the sequence contains no items, rather than throwing an exception.
    /// </remarks>
    /// <typeparam name="T">The type of the elements of <paramref name="source"/>.</typeparam>
    /// <typeparam name="TKey">The type of key to compare elements by.</typeparam>
    /// <param name="source">A sequence of values to determine the maximum value of.</param>
    /// <param name="keySelector">A function to extract the key for each element.</param>
    /// <param name="comparer">The <see cref="IComparer{TKey}"/> to compare keys.</param>
    public static T MaxOrDefaultBy<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey> comparer)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (comparer == null)
        {
            comparer = Comparer<TKey>.Default;
        }

        IEnumerator<T> e = source.GetEnumerator();
        if (e.MoveNext())
        {
            T currentMax = e.Current;
            TKey currentKey = keySelector.Invoke(e.Current);
            while (e.MoveNext())
            {
                TKey key = keySelector.Invoke(e.Current);
                // The key of the current maximum is cached, so keySelector runs once per item.
                // Ties keep the earliest item, as in MaxOrDefault.
                if (comparer.Compare(currentKey, key) < 0)
                {
                    currentMax = e.Current;
                    currentKey = key;
                }
            }

            return currentMax;
        }

        return default!;
    }
}
