/*
 * Stores the tool window's view mode and font size as string user settings in one collection. A
 * missing or unparsable value falls back to a default.
 */
namespace DorbeFen;

using System;
using System.Globalization;
using ReviewPopup;

public static class ReviewToolWindowSettings
{
    private const string Collection = "CalsaLia";
    private const string ViewModeName = "ReviewPopupViewMode";
    private const string FontSizeName = "ReviewToolWindowFontSize";

    public static ReviewViewMode GetViewMode()
    {
        // Enum.TryParse also accepts numeric strings that name no member, so IsDefined rejects
        // them. Any rejected value yields Tree.
        return Enum.TryParse(VisualStudio.GetUserSetting(Collection, ViewModeName), out ReviewViewMode value) && Enum.IsDefined(typeof(ReviewViewMode), value)
            ? value
            : ReviewViewMode.Tree;
    }

    public static void SaveViewMode(ReviewViewMode value)
    {
        VisualStudio.SaveUserSetting(Collection, ViewModeName, value.ToString());
    }

    public static int GetFontSize()
    {
        // Parsed with the invariant culture to match the format SaveFontSize writes.
        return int.TryParse(VisualStudio.GetUserSetting(Collection, FontSizeName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : ReviewPopupViewModel.DefaultFontSize;
    }

    public static void SaveFontSize(int value)
    {
        // Written with the invariant culture so GetFontSize reads it back the same way whatever
        // the user's culture.
        VisualStudio.SaveUserSetting(Collection, FontSizeName, value.ToString(CultureInfo.InvariantCulture));
    }
}
