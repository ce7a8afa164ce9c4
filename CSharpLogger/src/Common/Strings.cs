/*
 * String helpers for building log text: stripping quoted spans, joining items with a separator,
 * joining sentences or colon-separated parts while skipping blank ones, repeating, quoting and
 * backslash-escaping. RemoveQuotedParts walks its input with a FluentParser cursor.
 * GetPropertyString joins name=value pairs through AggregateToString.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace CSharpLogger.Common;

internal static class Strings
{
    public static string RemoveQuotedParts(this string @string)
    {
        var builder = new StringBuilder();
        
        var parser = new FluentParser(@string);
        
        // Each pass reads up to an opening quote and then up to its closing quote, keeping only
        // the text before the opening one, so a"b"c gives ac.
        while (parser.TryReadUntil("\"", out var beforeFirstQuote))
        {
            // An unmatched quote keeps the text before it and the quote itself, and ReadToEnd
            // below adds the rest, so a"b stays a"b.
            if (!parser.SkipOne().TryReadUntil("\"", out var _))
            {
                builder.Append(beforeFirstQuote).Append('"');
                break;
            }

            builder.Append(beforeFirstQuote);
            // Steps past the closing quote so the next search starts after it.
            parser.SkipOne();
        }

        builder.Append(parser.ReadToEnd());

        return builder.ToString();
    }

    public static string GetPropertyString(this ImmutableList<(string Name, object Value)> properties, string separator = "\n\n")
    {
        // Each value is rendered by ToLogEntryTextPropertyValueString, and pairs are separated by
        // a blank line by default.
        return properties.AggregateToString(property => property.Name + "=" + property.Value.ToLogEntryTextPropertyValueString(), separator);
    }
    
    public static string AggregateToString<T>(this IEnumerable<T> items, string? separator = null)
    {
        var builder = new StringBuilder();
        foreach (var item in items)
        {
            // No separator is written while the builder is still empty, so leading empty items add
            // none: items "", "a" with separator "," give a.
            if (builder.Length != 0 && separator != null)
            {
                builder.Append(separator);
            }

            builder.Append(item);
        }

        return builder.ToString();
    }
    
    public static string AggregateToString<T, TString>(this IEnumerable<T> items, Func<T, TString> selector, string? separator = null)
    {
        return items.Select(selector).AggregateToString(separator);
    }

    internal static string Quoted(this object @object)
    {
        return "\"" + @object.ToString() + "\"";
    }

    public static string Repeat(this string @string, int count)
    {
        var result = string.Empty;
        // A count of zero or less gives an empty string.
        for (var i = 0; i < count; i++)
        {
            result += @string;
        }

        return result;
    }
    
    public static string AddSentence(this string @string, string sentence)
    {
        if (sentence.IsNullOrWhiteSpace())
        {
            return @string;
        }

        if (@string.IsNullOrWhiteSpace())
        {
            return sentence;
        }
        
        // Trailing whitespace goes before the period is added, so "Done " and "Next" give "Done.
        // Next".
        @string = @string.TrimEnd();
        if (!@string.EndsWith("."))
        {
            @string += ".";
        }

        return @string + " " + sentence;
    }

    public static bool IsNullOrWhiteSpace(this string @string)
    {
        return string.IsNullOrWhiteSpace(@string);
    }

    public static string AppendWithColon(this string @string, string value)
    {
        if (value.IsNullOrWhiteSpace())
        {
            return @string;
        }

        if (@string.IsNullOrWhiteSpace())
        {
            return value;
        }

        return @string + ": " + value;
    }

    public static string EscapeCharacters(this string @string, char[] chars)
    {
        if (chars.Length == 0)
        {
            return @string;
        }

        // Twice the length covers the worst case, where every character gains a backslash.
        var result = new StringBuilder(@string.Length * 2);

        var slashCountInRow = 0;
        // Each input backslash is doubled and each listed character gets one backslash in front.
        // The run count is even again after every backslash and resets on any other character.
        // With chars {'"'}, the text a\"b becomes a\\\"b.
        for (var i = 0; i < @string.Length; i++)
        {
            var character = @string[i];

            if (character == '\\' && slashCountInRow % 2 == 0)
            {
                result.Append('\\');
                slashCountInRow++;
            }

            var isEscaped = slashCountInRow % 2 == 1;

            if (character != '\\' && chars.Contains(character) && !isEscaped)
            {
                result.Append('\\');
                slashCountInRow++;
            }

            result.Append(character);

            if (character == '\\')
            {
                slashCountInRow++;
            }
            else
            {
                slashCountInRow = 0;
            }
        }

        return result.ToString();
    }

    public static string QuoteIfContainsSpaces(this string @string)
    {
        // Only the space character triggers quoting; tabs and other whitespace don't.
        if (!@string.Contains(' '))
        {
            return @string;
        }

        return "\"" + @string + "\"";
    }
}
