/*
 * Matches a query against text one character at a time, ignoring case, and scores the best
 * placement. TryMatchCamelHumps starts a recursive search in FindBestMatch, which puts each query
 * character at a later text position and keeps the highest-scoring placement. IsWordStart decides
 * which positions earn the word-start bonus. A fresh cache, keyed by query and text position, is
 * made for each call, so results are reused only within that call.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DorbeFen;

public record CamelHumpsMatch(int Score, ImmutableList<int> Indices);

public static class CamelHumps 
{
    public static bool TryMatchCamelHumps(this string text, string query, out CamelHumpsMatch result)
    {
        // An empty query matches with score 0 and no indices; otherwise a null search result makes
        // the method return false.
        result = query.IsNullOrEmpty() ? new (0, []) : FindBestMatch(text, query, 0, 0, new ());
        return result != null;
    }

    public static bool IsWordStart(this string text, int index)
    {
        // A word starts at index 0, after a separator, or at an upper-case letter that follows a
        // non-upper-case one, so in "fooBar" indices 0 and 3 qualify.
        return index == 0 || text[index - 1] is ' ' or '-' or '.' or '/' or '\\' or '_' || char.IsUpper(text[index]) && !char.IsUpper(text[index - 1]);
    }

    private static CamelHumpsMatch FindBestMatch(this string text, string query, int queryIndex, int textIndex, Dictionary<(int queryIndex, int textIndex), CamelHumpsMatch> cache)
    {
        if (queryIndex == query.Length)
            return new(0, []);

        if (cache.TryGetValue((queryIndex, textIndex), out var subResult))
            return subResult;

        CamelHumpsMatch result = null;

        for (int index = textIndex; index < text.Length; index++)
        {
            var isWordStart = text.IsWordStart(index);

            if (char.ToLowerInvariant(text[index]) != char.ToLowerInvariant(query[queryIndex]))
                continue;

            // A position that is not a word start is accepted only right after the previous
            // matched character, and never for the first query character.
            if (!isWordStart && (queryIndex == 0 || index != textIndex)) 
                continue;

            if (FindBestMatch(text, query, queryIndex + 1, index + 1, cache) is { } match)
            {
                // Example: "fb" in "fooBar". 'b' at 3 scores 1+10=11; 'f' at 0 adds 1+10, with no
                // adjacency bonus since 3≠1, giving 22.
                var score = match.Score + 1 + (isWordStart ? 10 : 0) + (match.Indices.FirstOrDefault() == index + 1 ? 5 : 0);
                // Ties keep the earlier text position.
                result = result is null || score > result.Score ? new(score, match.Indices.Insert(0, index)) : result;
            }
        }

        // Failures are cached as null too.
        return cache[(queryIndex, textIndex)] = result;
    }
}
