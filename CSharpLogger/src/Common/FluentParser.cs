using System;

namespace CSharpLogger.Common;

internal class FluentParser
{
    /// <summary>
    /// The cursor only moves forward and stops on the match found, not after it.
    /// </summary>
    public string String { get; }
    public int Cursor { get; private set; }

    public FluentParser(string @string)
    {
        String = @string;
    }
    
    public FluentParser SkipOne()
    {
        Cursor++;
        return this;
    }

    public bool TryReadUntil(string @string, out string result)
    {
        // Ordinal comparison, so matching is exact and culture-neutral.
        var index = String.IndexOf(@string, Cursor, StringComparison.Ordinal);
        if (index == -1)
        {
            result = null;
            return false;
        }
            
        result = String.Substring(Cursor, index - Cursor);
        Cursor = index;
        return true;
    }

    public string ReadToEnd()
    {
        var result = String.Substring(Cursor);
        Cursor = String.Length;
        return result;
    }

    /// <summary>
    /// Returns null, and does not move, when the string is not found.
    /// </summary>
    public string ReadUntil(string @string)
    {
        return TryReadUntil(@string, out var result) ? result : null;
    }

    public string ReadUntilOrEnd(string @string)
    {
        return TryReadUntil(@string, out var result) ? result : ReadToEnd();
    }

    /// <summary>
    /// Stops at the end of the string.
    /// </summary>
    public FluentParser Skip(int count)
    {
        Cursor = Math.Min(Cursor + count, String.Length);
        return this;
    }

    /// <summary>
    /// Moves past the string when it comes next, after any whitespace.
    /// </summary>
    public bool Next(string @string)
    {
        var start = Cursor;
        while (start < String.Length && char.IsWhiteSpace(String[start]))
        {
            start++;
        }

        if (string.CompareOrdinal(String, start, @string, 0, @string.Length) != 0)
        {
            return false;
        }

        Cursor = start + @string.Length;
        return true;
    }

    public bool TrySkipAfter(string @string, StringComparison comparison)
    {
        var index = String.IndexOf(@string, Cursor, comparison);
        if (index == -1)
        {
            return false;
        }

        Cursor = index + @string.Length;
        return true;
    }

    /// <summary>
    /// Moves past the next occurrence of the string, or to the end when there is none.
    /// </summary>
    public FluentParser SkipAfter(string @string)
    {
        if (!TrySkipAfter(@string, StringComparison.Ordinal))
        {
            Cursor = String.Length;
        }

        return this;
    }
}

internal static class FluentParserFunctions
{
    public static FluentParser ToFluentParser(this string @string) => new(@string);
}
