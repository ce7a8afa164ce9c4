using System.Collections.Immutable;
using System.Linq;

namespace CSharpLogger.Common;

/// <summary>
/// Property lists are matched by name with ordinal comparison; each name appears at most once.
/// </summary>
internal static class PropertiesFunctions
{
    /// <summary>
    /// Only a value of type T counts, so a null value is the same as a missing one.
    /// </summary>
    public static bool TryGetPropertyValue<T>(this ImmutableList<(string Name, object Value)> properties, string name, out T result)
    {
        if (properties.TryGet(property => property.Name == name && property.Value is T, out var found))
        {
            result = (T) found.Value;
            return true;
        }

        result = default!;
        return false;
    }

    public static ImmutableList<(string Name, object Value)> SetProperty<T>(this ImmutableList<(string Name, object Value)> properties, string name, T value)
    {
        var index = properties.FindIndex(property => property.Name == name);
        return index < 0 ? properties.Add((name, value)) : properties.SetItem(index, (name, value));
    }

    public static ImmutableList<(string Name, object Value)> RemoveProperty(this ImmutableList<(string Name, object Value)> properties, string name)
    {
        return properties.RemoveAll(property => property.Name == name);
    }

    /// <summary>
    /// The overriding values win over values with the same name.
    /// </summary>
    public static ImmutableList<(string Name, object Value)> AddOrOverride(this ImmutableList<(string Name, object Value)> properties, ImmutableList<(string Name, object Value)> overriding)
    {
        return overriding.Aggregate(properties, (result, property) => result.SetProperty(property.Name, property.Value));
    }
}
