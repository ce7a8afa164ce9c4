namespace DorbeFen;

/// <summary>
///     A value type representing file and directory paths <b>only</b>.
/// </summary>
public readonly struct RelativePath : IEquatable<RelativePath>
{
    public RelativePath(string value)
    {
        // Rooted paths are rejected, so every Value is relative. "" is allowed and means the same
        // location.
        Value = value.VerifyIsRelativePath();
    }

    public static RelativePath SameLocationPath = new("");
    public string Value { get; }

    public override string ToString()
    {
        return Value;
    }

    /// <summary>
    /// Ordinal and case-insensitive. Separators are not normalised, so "a/b" and "a\b" are unequal.
    /// </summary>
    public static bool operator ==(RelativePath path1, RelativePath path2)
    {
        return string.Equals(path1.Value, path2.Value, StringComparison.OrdinalIgnoreCase);
    }

    public static bool operator !=(RelativePath path1, RelativePath path2)
    {
        return !string.Equals(path1.Value, path2.Value, StringComparison.OrdinalIgnoreCase);
    }

    public bool Equals(RelativePath other)
    {
        return string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj)
    {
        return obj is RelativePath path && Equals(path);
    }

    public override int GetHashCode()
    {
        // The ordinal case-insensitive hash keeps the hash consistent with equality under any
        // culture. A default instance has a null Value and hashes to 0.
        return Value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
    }
}
