namespace DorbeFen;

public static class Dictionaries
{
    /// <summary>
    /// Throws ArgumentException on a key that occurs twice.
    /// </summary>
    public static ImmutableDictionary<TKey, TValue> ToImmutableDictionary<TKey, TValue>(this IEnumerable<(TKey Key, TValue Value)> items) =>
        items.ToImmutableDictionary(item => item.Key, item => item.Value);
}
