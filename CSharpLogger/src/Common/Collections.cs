/*
 * Helpers over sequences: finding items by predicate or runtime type, picking every max-valued
 * item, indexing, turning a sequence into a stack, and wrapping one value as a sequence or
 * immutable list. TryGet is the shared search behind TryGetFirst and TryGetValue. It stops at the
 * first match and sets the out value to default when nothing matches. ToSingleImmutableList builds
 * on ToSingleEnumerable.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CSharpLogger;

namespace CSharpLogger.Common;

internal static class Collections
{
    public static bool TryGetValue<T>(this IEnumerable<(string Name, object Value)> items, out T result)
    {
        // Matches by runtime type, not by Name, so the first pair whose Value is a T wins; a null
        // Value never matches because the is-check is false for null.
        if (items.TryGet(item => item.Value is T, out var found))
        {
            // ReSharper disable once SuspiciousTypeConversion.Global
            result = (T) found.Value;
            return true;
        }

        result = default!;
        return false;
    }
    
    public static bool TryGet<T>(this IEnumerable<T> items, System.Func<T, bool> predicate, out T result)
    {
        // Enumeration stops at the first match, so a lazy or costly source is only consumed up to
        // that item.
        foreach (var item in items)
        {
            if (predicate(item))
            {
                result = item;
                return true;
            }
        }

        result = default!;
        return false;
    }

    public static bool TryGetFirst<T>(this IEnumerable<T> items, out T result)
    {
        return items.TryGet(_ => true, out result);
    }

    /// <summary>
    /// True only when there is exactly one item.
    /// </summary>
    public static bool TryGetSingle<T>(this IEnumerable<T> items, out T result)
    {
        // Taking at most two items is enough to tell one from many without walking the whole
        // sequence: three items give Count 2 and false, and an empty sequence gives Count 0 and
        // false.
        var first = items.Take(2).ToList();
        result = first.Count == 1 ? first[0] : default!;
        return first.Count == 1;
    }

    /// <summary>
    /// Every item whose value is the largest, in their order.
    /// </summary>
    public static IEnumerable<T> WithMaxValue<T, TValue>(this IEnumerable<T> items, System.Func<T, TValue> selector)
    {
        // Materialised once so the source is not enumerated twice, once by Max and once by Where.
        var list = items.ToList();
        // Returns early on empty input, since Max over no items can throw for a non-nullable value
        // type.
        if (list.Count == 0)
        {
            return list;
        }

        var maxValue = list.Max(selector);
        // Ties are kept: values 3, 5, 5 select both 5-valued items in their order. The result is
        // lazy, so selector runs again when it is enumerated.
        return list.Where(item => Comparer<TValue>.Default.Compare(selector(item), maxValue) == 0);
    }

    /// <summary>
    /// The first item ends on top.
    /// </summary>
    public static Stack<T> ToStack<T>(this IEnumerable<T> items)
    {
        // The Stack constructor pushes in enumeration order, leaving the last item on top, so
        // reversing first makes 1,2,3 pop as 1,2,3.
        return new Stack<T>(items.Reverse());
    }

    public static IEnumerable<(int Index, T Item)> WithIndex<T>(this IEnumerable<T> items)
    {
        var index = 0;
        foreach (var item in items)
        {
            yield return (index, item);
            index++;
        }
    }

    public static ImmutableList<(string Name, object Value)> ToNameValueProperties<T>(this T item, string name)
    {
        // Produces a one-element name/value list, the same tuple shape that property lists use in
        // GetPropertyString and the log pipe.
        return ImmutableList.Create((name, (object?) item));
    }

    public static ImmutableList<T> ToSingleImmutableList<T>(this T item)
    {
        return item.ToSingleEnumerable().ToImmutableList();
    }
    
    public static IEnumerable<T> ToSingleEnumerable<T>(this T @object)
    {
        yield return @object;
    }
}
