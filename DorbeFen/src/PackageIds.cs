/*
 * Holds the integer ids that pick out each command within its command set. A command is found by
 * its set and id, so each value must stay equal to its declaration and differ from every other id
 * here.
 */
namespace DorbeFen;

/// <summary>
/// Command ids of the command set DorbeFenPackage.CommandSet, as DorbeFen.vsct declares them.
/// </summary>
public static class PackageIds
{
    /// <summary>
    /// The hex ids run from 0x0010 (16) to 0x001E (30), far below the decimal group that starts at
    /// 265, so the two groups cannot collide.
    /// </summary>
    public const int GoToImportsFile = 0x0010;
    public const int TextShortcutToolWindow = 0x0011;
    public const int ToggleZenMode = 0x0012;
    public const int ReloadCurrentProject = 0x0013;
    public const int GeneralOptions = 0x0014;
    public const int GoToRazorCss = 0x0015;
    public const int GoToFunctionFile = 0x0016;
    public const int CheckForUpdates = 0x0017;
    public const int ShowReviewToolWindow = 0x0018;
    public const int UndoDiffsInCaretRange = 0x0019;
    public const int KeepDiffsInCaretRange = 0x001A;
    public const int UndoReviewFile = 0x001B;
    public const int KeepReviewFile = 0x001C;
    public const int GoToNextReviewDiff = 0x001D;
    public const int GoToPreviousReviewDiff = 0x001E;
    public const int ConvertToExpressionBody = 265;
    public const int GoToClosingCharacter = 266;
    public const int GoToOpeningCharacter = 267;
    public const int AutoCompleteUnclosedBracket = 268;
    public const int MarkBinarySerializable = 269;
    public const int InsertClassIntoRazorCssFile = 270;
    public const int InsertRazorFileTemplate = 271;
    public const int FillOutSwitch = 273;
}
