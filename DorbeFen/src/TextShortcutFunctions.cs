namespace DorbeFen;

public static class TextShortcutFunctions {
    public static void SaveTextShortcuts(this string textShortcuts) {
        // Parsing happens before the save, so a parse that throws leaves both the stored setting
        // and the live config unchanged.
        TextShortcutConfig config = new(textShortcuts.ParseTextShortcuts().ToImmutableDictionary());
        // The raw text is saved, not the parsed dictionary, so entries that fail to parse stay in
        // the setting for later editing.
        VisualStudio.SaveUserSetting(TextShortcutSettings.CollectionPath, TextShortcutSettings.PropertyName, textShortcuts);
        TextShortcutConfig.Instance = config;
    }

    public static IEnumerable<(string Name, TextShortcutExpansion Expansion)> ParseTextShortcuts(this string shortcutOption) {
        // Entries are separated by ">>"; an entry needs text on both sides of its first "=" to be
        // kept.
        foreach (var shortcut in shortcutOption.SplitBy(">>")) {
            if (shortcut.TrimNewLine().TryParseShortcut(out var result)) {
                yield return result;
            }
        }
    }

    /// <summary>
    /// Blank entries are dropped and the rest are joined with "&gt;&gt;" on a new line, so each
    /// entry starts its own line.
    /// </summary>
    public static string SortTextShortcuts(this string shortcutOption) {
        return shortcutOption
            .SplitBy(">>")
            .Select(entry => entry.TrimNewLines())
            .Where(entry => entry.IsNotNullOrWhiteSpace())
            .OrderBy(entry => entry.GetShortcutName(), StringComparer.OrdinalIgnoreCase).JoinBy("\r\n>>");
    }

    public static string GetShortcutName(this string shortcutOption) {
        var parser = shortcutOption.ToFluentParser();
        // An entry with no "=" sorts by its whole text.
        return parser.ReadUntilOrEnd("=");
    }

    public static bool TryParseShortcut(this string shortcutOption, out (string name, TextShortcutExpansion Expansion) result) {
        result = default;
        var parser = shortcutOption.ToFluentParser();
        var name = parser.ReadUntil("=");
        var textToInsert = parser.Skip("=".Length).ReadToEnd();
        if (name.IsNullOrWhiteSpace() || textToInsert.IsNullOrWhiteSpace()) return false;
        // The cursor index is found in the text before the marker is removed, so it lands where
        // the first marker was; with no marker the cursor goes to the end. For "a%cursorb" the
        // inserted text is "ab" and the cursor index is 1.
        var expansion = new TextShortcutExpansion(textToInsert.Replace("%cursor", ""), textToInsert.TryGetIndexOf("%cursor", out var index) ? index : textToInsert.Length);
        result = (name, expansion);
        return true;
    }
}
