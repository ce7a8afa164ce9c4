/*
 * Holds the text-shortcut table: each key maps to expansion text plus a cursor position. The table
 * is reached through a static Instance that must be assigned before use.
 */
using System.Collections.Immutable;

namespace DorbeFen;

public class TextShortcutConfig
{
    public ImmutableDictionary<string, TextShortcutExpansion> TextShortcuts { get; }

    public TextShortcutConfig(ImmutableDictionary<string, TextShortcutExpansion> textShortcuts) => TextShortcuts = textShortcuts;

    public static TextShortcutConfig Instance
    {
        // Reading Instance before assignment throws InvalidOperationException. This includes the
        // shortcut command running in any editor view.
        get => field ?? throw new InvalidOperationException("TextShortcutConfig has not been set");
        set;
    }
}

public class TextShortcutExpansion
{
    public string Expansion { get; }
    public int CursorPosition { get; }

    public TextShortcutExpansion(string expansion, int cursorPosition)
    {
        Expansion = expansion;
        CursorPosition = cursorPosition;
    }
}
