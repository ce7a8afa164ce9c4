using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DorbeFen;

public static class Strings
{
    /// <summary>
    /// Throws on an empty string because index 0 is read. Only the first character is lowered:
    /// "HTMLParser" becomes "hTMLParser".
    /// </summary>
    public static string PascalCaseToCamelCase(this string @string) => string.Format("{0}{1}", char.ToLowerInvariant(@string[0]), @string.Substring(1));


    /// <summary>
    /// Every uppercase letter gets its own dash, so "HTMLParser" becomes "h-t-m-l-parser"; no dash
    /// goes before the first character.
    /// </summary>
    public static string PascalCaseToKebabCase(this string @string)
    {
        var output = new StringBuilder();

        for (int i = 0; i < @string.Length; i++)
        {
            char current = @string[i];

            if (char.IsUpper(current))
            {
                if (i > 0)
                    output.Append('-');

                output.Append(char.ToLowerInvariant(current));
            }
            else
                output.Append(current);
        }

        return output.ToString();
    }

    /// <summary>
    /// Counts spaces only; a leading tab ends the prefix. An all-space or empty string returns its
    /// full length.
    /// </summary>
    public static int GetWhiteSpacePrefixLength(this string @string)
    {
        for (int i = 0; i < @string.Length; i++)
        {
            if (@string[i] != ' ')
                return i;
        }

        return @string.Length;
    }

    public static string Quoted(this object @string) => $"\"{@string}\"";

    public static bool EqualsIgnoreCase(this string @string, string other) => string.Equals(@string, other, StringComparison.InvariantCultureIgnoreCase);

    public static bool EndsWithCaseInsensitive(this string @string, string suffix) => @string.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase);

    public static bool EndsWithCaseInsensitive(this string @string, char suffix) => @string.EndsWithCaseInsensitive(suffix.ToString());

    public static bool EndsWith(this string @string, char @char) => @string.EndsWith(@char.ToString(), StringComparison.InvariantCulture);

    /// <summary>
    /// Uses the culture-sensitive EndsWith overload, unlike the invariant comparisons above. Only
    /// one occurrence of the suffix is removed.
    /// </summary>
    public static string TrimEnd(this string @string, string suffix) => @string.EndsWith(suffix) ? @string.Substring(0, @string.Length - suffix.Length) : @string;

    public static bool IsNullOrEmpty(this string @string) => string.IsNullOrEmpty(@string);

    public static bool IsNullOrWhiteSpace(this string @string) => string.IsNullOrWhiteSpace(@string);

    public static bool IsNotNullOrWhiteSpace(this string @string) => !string.IsNullOrWhiteSpace(@string);

    /// <returns>Whether <paramref name="string"/> starts with at least one whitespace character.</returns>
    /// <remarks>If <paramref name="string"/> is an empty string, returns <see langword="false"/>.</remarks>
    public static bool StartsWithWhiteSpace(this string @string) => @string.Length > 0 && char.IsWhiteSpace(@string[0]);

    /// <remarks>
    /// This can't simply be .Split('\n') or .Split( "\r\n" ); clipboard data might have
    /// different line breaks than the file it's pasted in.
    /// </remarks>
    public static IEnumerable<string> GetLines(this string text) => text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    /// <summary>
    /// An empty string counts as one line, and a trailing break adds an empty last line, so "a\n"
    /// counts 2.
    /// </summary>
    public static int GetLineCount(this string text) => text.GetLines().Count();

    /// <summary>
    /// Collapsing "\r\n" first keeps existing CRLF pairs from becoming "\r\r\n". A lone '\r' is
    /// left unchanged.
    /// </summary>
    public static string ToCrLfLineBreaks(this string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    public static IEnumerable<string> SplitBy(this string text, string separator) => text.Split(new[] { separator }, StringSplitOptions.None);

    public static bool TryGetIndexOf(this string @string, string subString, out int result)
    {
        var index = @string.IndexOf(subString, StringComparison.InvariantCulture);
        if (index >= 0)
        {
            result = index;
            return true;
        }

        result = -1;
        return false;
    }

    public static string EnsureEndsWithSemicolon(this string @string) => @string.EndsWith(";") ? @string : @string + ";";

    /// <summary>
    /// Removes every trailing '\r' and '\n', not just one break; see TrimOneTrailingNewLine for
    /// that.
    /// </summary>
    public static string TrimNewLine(this string @string) => @string.TrimEnd('\r', '\n');

    public static string TrimNewLines(this string @string) => @string.Trim('\r', '\n');

    /// <remarks> Intentionally avoids RegEx for performance reasons. </remarks>
    public static string TrimOneTrailingNewLine(this string @string) => @string.EndsWith("\r\n") ? @string.Substring(0, @string.Length - 2) : @string.EndsWith('\n') || @string.EndsWith('\r') ? @string.Substring(0, @string.Length - 1) : @string;

    /// <summary>
    /// Empty text gives 0 rather than 1. Only one trailing break is dropped, so "a\n" counts 1 and
    /// "a\n\n" counts 2.
    /// </summary>
    public static int GetLineCountWithoutTrailingNewLine(this string text) => text.Length == 0 ? 0 : text.TrimOneTrailingNewLine().GetLineCount();

    public static string JoinBy(this IEnumerable<string> strings, string separator) => string.Join(separator, strings);

    /// <remarks> Char.IsWhiteSpace also catches newline characters </remarks>
    public static string RemoveWhiteSpace(this string @string) => new string(@string.Where(@char => !char.IsWhiteSpace(@char)).ToArray());

    public static List<string> SplitLinesKeepingLineBreaks(this string text)
    {
        List<string> lines = new List<string>();

        int start = 0;

        for (int i = 0; i < text.Length; i++)
        {
            // A line break might be '\n' or a Windows-style '\r\n'
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
            {
                lines.Add(text.Substring(start, (i + 1) - start));
                start = i + 1; // Move start to next character after the line break
            }
        }

        // Add remaining text if there's anything left
        if (start < text.Length)
            lines.Add(text.Substring(start));

        return lines;
    }

    public static string MatchLineBreaksOf(this string text, string reference)
    {
        //Decide whether the file uses Windows-style or Unix-style line breaks by examining the existing text.
        //Clipboard data line break style can differ from file style, if the user has pasted in data from around the web, for instance.
        if (reference.Contains("\r\n"))
            return text.ToCrLfLineBreaks();
        // Reached only when the reference has no CRLF; a reference with no '\n' at all leaves the
        // text's breaks unchanged.
        if (reference.Contains("\n"))
            return text.Replace("\r\n", "\n");
        return text;
    }

    public static string ToUtf8String(this byte[] bytes) => global::System.Text.Encoding.UTF8.GetString(bytes);

    public static string JoinLines(this IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);

    /// <summary>
    /// Lazy: the prefix of four spaces is added only as the result is enumerated.
    /// </summary>
    public static IEnumerable<string> WithIndent(this IEnumerable<string> lines)
    {
        foreach (var line in lines)
            yield return $"    {line}";
    }
}
