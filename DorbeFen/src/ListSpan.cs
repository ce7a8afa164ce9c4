/*
 * Defines an inclusive integer range and a lazy view of a read-only list limited to such a range.
 * Enumerating a ListSpan reads Items at each point of the range, in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DorbeFen;

public readonly record struct IntRange(int Left, int Right)
{
    /// <summary>
    /// Both ends are inclusive, so (2,4) has 3 points, and a reversed range has 0.
    /// </summary>
    public int PointsCount => Math.Max(0, Right - Left + 1);
    public bool IsEmpty => Right < Left;
    public IEnumerable<int> Points => Enumerable.Range(Left, PointsCount);
    
    public static IntRange Between(int left, int right)
    {
        // Excludes both ends: Between(2,5) is (3,4).
        return new(left + 1, right - 1);
    }
}

public readonly record struct ListSpan<T>(IReadOnlyList<T> Items, IntRange Range) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        foreach (var index in Range.Points)
            yield return Items[index];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class ListSpanFunctions
{
    public static ListSpan<T> Slice<T>(this IReadOnlyList<T> items, IntRange range)
    {
        return new(items, range);
    }
}
