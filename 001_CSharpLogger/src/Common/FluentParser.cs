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
}
