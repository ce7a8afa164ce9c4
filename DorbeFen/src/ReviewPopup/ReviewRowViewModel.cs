/*
 * Base record for review list rows. Line totals sum over the row's files. The display properties
 * check whether the row is a FileRowViewModel and otherwise cast it to FolderRowViewModel.
 */
using System.Collections.Immutable;
using System.Linq;

namespace DorbeFen.ReviewPopup;

public abstract record ReviewRowViewModel(string Key, int Depth, ImmutableList<ReviewedFile> Files)
{
    public int AddedLineCount => Files.Sum(@file => @file.AddedLineCount);

    public int RemovedLineCount => Files.Sum(@file => @file.RemovedLineCount);

    public string AddedText => ReviewPopupFunctions.ToAddedLineText(AddedLineCount);

    public string RemovedText => ReviewPopupFunctions.ToRemovedLineText(RemovedLineCount);

    public string AddedCountText => $"+{AddedLineCount}";

    /// <summary>
    /// Uses the Unicode minus sign, not a hyphen.
    /// </summary>
    public string RemovedCountText => $"−{RemovedLineCount}";

    public string LineCountToolTip => $"{AddedLineCount} added lines, {RemovedLineCount} deleted lines";

    /// <summary>
    /// A row that is neither subtype throws InvalidCastException here and in the two properties
    /// below.
    /// </summary>
    public string DisplayName => this is FileRowViewModel { Name: var name } ? name : ((FolderRowViewModel)this).Name;

    /// <summary>
    /// A folder shows, for example, "3 files · src/Controls".
    /// </summary>
    public string DetailPath =>
        this is FileRowViewModel { Directory: var directory } ?
            directory :
            $"{((FolderRowViewModel)this).FileCountText} · {((FolderRowViewModel)this).Path}";

    public string FullPath => this is FileRowViewModel { File: var file } ? file.FullPath : ((FolderRowViewModel)this).Path;

    /// <summary>
    /// Depth 0 indents 10 and depth 2 indents 42.
    /// </summary>
    public virtual double Indent => 10 + Depth * 16;
}
