/*
 * Row for one reviewed file, keyed by the file's row key and covering only that file, so the
 * inherited line counts are that file's own. The name and directory highlight indices come from
 * the match.
 */
using System.Collections.Immutable;

namespace DorbeFen.ReviewPopup;

public sealed record FileRowViewModel(ReviewedFileMatch Match, int Depth, bool IsActive, bool IsInTree)
    : ReviewRowViewModel(Match.File.GetRowKey(), Depth, ImmutableList.Create(Match.File))
{
    public ReviewedFile File => Match.File;

    public string Name => File.Name;

    public string Directory => File.Directory;

    public ImmutableList<int> NameHighlights => Match.NameIndices;

    public ImmutableList<int> DirectoryHighlights => Match.DirectoryIndices;

    public ReviewedFileStatus Status => File.Status;

    /// <summary>
    /// Takes the first letter of the enum name: A, M or D.
    /// </summary>
    public string StatusLetter => Status.ToString().Substring(0, 1);

    public bool IsDeleted => Status == ReviewedFileStatus.Deleted;

    public bool ShowsDirectory => !IsInTree;

    /// <summary>
    /// Tree rows add 14 to the depth indent, for example depth 1 gives 10 + 16 + 14 = 40; non-tree
    /// rows show the directory instead.
    /// </summary>
    public override double Indent => base.Indent + (IsInTree ? 14 : 0);
}
