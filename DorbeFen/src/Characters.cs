/*
 * Works with round, square and curly brackets through one map from opening to closing bracket. A
 * closing bracket is found by searching the map's values. GetUnclosedCharacters walks the text and
 * keeps a stack of opening brackets.
 */
namespace DorbeFen;

/// <summary>
/// The bracket pairs (), [] and {}.
/// </summary>
public static class Characters
{
    private static readonly ImmutableDictionary<char, char> ClosingByOpening = new Dictionary<char, char> { ['('] = ')', ['['] = ']', ['{'] = '}' }.ToImmutableDictionary();

    /// <summary>
    /// The opening brackets that no later bracket closes, in the order they appear.
    /// </summary>
    public static IEnumerable<char> GetUnclosedCharacters(this string text)
    {
        var unclosed = new List<char>();
        foreach (var character in text)
        {
            if (ClosingByOpening.ContainsKey(character))
            {
                unclosed.Add(character);
            }
            else if (character.IsClosingCharacter(out var openingCharacter) && unclosed.LastOrDefault() == openingCharacter)
            {
                // Pops only when this closer matches the innermost open bracket; a closer that
                // does not match is skipped, so "([)" leaves both ( and [ open.
                unclosed.RemoveAt(unclosed.Count - 1);
            }
        }

        return unclosed;
    }

    public static bool IsClosingCharacter(this char character, out char openingCharacter)
    {
        openingCharacter = ClosingByOpening.FirstOrDefault(pair => pair.Value == character).Key;
        // With no match, FirstOrDefault gives the default pair, whose key is '\0', so the method
        // returns false.
        return openingCharacter != default;
    }

    /// <summary>
    /// Throws KeyNotFoundException for any character that is not an opening bracket.
    /// </summary>
    public static char GetClosingCharacter(this char openingCharacter) => ClosingByOpening[openingCharacter];
}
