namespace DorbeFen;

/// <summary>
/// Command ids of the command set DorbeFenPackage.CommandSet, as DorbeFen.vsct declares them.
/// </summary>
public static class PackageIds
{
    public const int TextShortcutToolWindow = 0x0011;
    public const int GeneralOptions = 0x0014;
    public const int CheckForUpdates = 0x0017;
    public const int ShowReviewToolWindow = 0x0018;
    public const int UndoDiffsInCaretRange = 0x0019;
    public const int KeepDiffsInCaretRange = 0x001A;
    public const int UndoReviewFile = 0x001B;
    public const int KeepReviewFile = 0x001C;
    public const int GoToNextReviewDiff = 0x001D;
    public const int GoToPreviousReviewDiff = 0x001E;
}
