/*
 * Tool window that edits text shortcuts in a single monospaced text box. Its text is loaded sorted
 * from user settings, saved on every change, re-sorted whenever the box becomes visible, and
 * reloaded when settings are imported. The static SettingsImported subscription is removed on
 * dispose so the static event no longer references a disposed window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;

namespace DorbeFen;

[Guid("a3f2c8e1-5b9d-4e7a-b6c3-8d1f0e2a4b5c")]
public class TextShortcutToolWindow : ToolWindowPane
{
    public TextShortcutToolWindow() : base(null)
    {
        Caption = "Text Shortcuts";
        var textBox = new TextBox
                      {
                          AcceptsReturn = true,
                          AcceptsTab = false,
                          TextWrapping = TextWrapping.NoWrap,
                          VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                          HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                          FontFamily = new FontFamily("Consolas"),
                          FontSize = 14,
                          Text = TextShortcutFunctions.SortTextShortcuts(VisualStudio.GetUserSetting(TextShortcutSettings.CollectionPath, TextShortcutSettings.PropertyName))
                      };
        // Saves on every keystroke, without batching.
        textBox.TextChanged += (sender, args) => TextShortcutFunctions.SaveTextShortcuts(textBox.Text);
        textBox.IsVisibleChanged += (sender, args) =>
                                    {
                                        // Assigning the sorted text raises TextChanged, so
                                        // re-sorting also saves the sorted form.
                                        if (textBox.IsVisible) textBox.Text = TextShortcutFunctions.SortTextShortcuts(textBox.Text);
                                    };
        Content = textBox;

        TextShortcutSettings.SettingsImported += HandleSettingsImported;
    }

    /// <summary>
    /// The cast holds because the constructor sets Content to the text box. Imported settings
    /// replace any unsaved typing in the box.
    /// </summary>
    private void HandleSettingsImported(object sender, EventArgs args)
    {
        ((TextBox)Content).Text = TextShortcutFunctions.SortTextShortcuts(VisualStudio.GetUserSetting(TextShortcutSettings.CollectionPath, TextShortcutSettings.PropertyName));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            TextShortcutSettings.SettingsImported -= HandleSettingsImported;
        }

        base.Dispose(disposing);
    }
}
