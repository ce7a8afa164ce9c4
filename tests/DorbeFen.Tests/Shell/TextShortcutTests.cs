/*
 * Tests text shortcuts. Each shortcut is written as a name, an equals sign and an expansion, with
 * an optional cursor marker, and a setting string holds several shortcuts separated by "\r\n>>".
 * Parsing, sorting and the export and import of settings through settings XML are covered.
 */
using System;
using System.Linq;
using DorbeFen.Stubs;
using Xunit;

namespace DorbeFen.Tests.Shell;

public class TextShortcutTests
{
    [Fact]
    public void A_shortcut_is_a_name_an_equals_sign_and_a_text_with_an_optional_cursor_marker()
    {
        // The marker is removed from the expansion, and the cursor goes where it stood, at
        // position 1 in "ab".
        Assert.True("x=a%cursorb".TryParseShortcut(out var marked));
        Assert.Equal(("x", "ab", 1), (marked.name, marked.Expansion.Expansion, marked.Expansion.CursorPosition));
        Assert.True("x=abc".TryParseShortcut(out var unmarked));
        // Without a marker the cursor goes to the end of the expansion, here 3.
        Assert.Equal(3, unmarked.Expansion.CursorPosition);
        // Only the first equals sign splits the entry, so the rest stays in the expansion.
        Assert.True("a=b=c".TryParseShortcut(out var withEquals));
        Assert.Equal(("a", "b=c"), (withEquals.name, withEquals.Expansion.Expansion));
        // An empty name or a missing equals sign makes the entry invalid.
        Assert.False("=abc".TryParseShortcut(out _));
        Assert.False("abc".TryParseShortcut(out _));
    }

    [Fact]
    public void The_setting_holds_shortcuts_between_separators_and_blank_entries_are_skipped()
    {
        Assert.Empty("".ParseTextShortcuts());
        // The original order is kept, and the invalid "junk" and the empty trailing entry are
        // skipped.
        Assert.Equal(["b", "a"], "b=2\r\n>>a=1\r\n>>junk\r\n>>".ParseTextShortcuts().Select(shortcut => shortcut.Name));
        // The duplicate name "a" is reported only when the pairs are put into a dictionary keyed
        // by name.
        Assert.Throws<ArgumentException>(() => "a=1\r\n>>a=2".ParseTextShortcuts().ToImmutableDictionary());
    }

    [Fact]
    public void Sorting_orders_by_name_without_regard_to_case_and_drops_blank_entries()
    {
        // Sorting drops the empty entry but keeps "c", which has no equals sign.
        var sorted = "b=2\r\n>>A=1\r\n>>\r\n>>c".SortTextShortcuts();

        Assert.Equal("A=1\r\n>>b=2\r\n>>c", sorted);
        // Sorting sorted text changes nothing.
        Assert.Equal(sorted, sorted.SortTextShortcuts());
    }

    [Fact]
    public void Exported_shortcuts_import_back_and_a_duplicate_name_stops_the_import()
    {
        var settings = new TextShortcutSettings();
        var imported = new SettingsXml();
        imported.WriteSettingString(TextShortcutSettings.PropertyName, "a=1\r\n>>b=2");

        settings.LoadSettingsFromXml(imported);
        var exported = new SettingsXml();
        settings.SaveSettingsToXml(exported);
        exported.ReadSettingString(TextShortcutSettings.PropertyName, out var text);
        Assert.Equal("a=1\r\n>>b=2", text);

        imported.WriteSettingString(TextShortcutSettings.PropertyName, "a=1\r\n>>a=2");
        // A duplicate name makes the import throw.
        Assert.Throws<ArgumentException>(() => settings.LoadSettingsFromXml(imported));
        // The earlier shortcuts survive the failed import and are exported unchanged.
        settings.SaveSettingsToXml(exported);
        exported.ReadSettingString(TextShortcutSettings.PropertyName, out text);
        Assert.Equal("a=1\r\n>>b=2", text);
    }
}
