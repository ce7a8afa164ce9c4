/*
 * Folder row keyed by its path, summing line counts over its files; one file reads "1 file".
 */
using System.Collections.Immutable;

namespace DorbeFen.ReviewPopup;

public sealed record FolderRowViewModel(string Name, string Path, int Depth, ImmutableList<ReviewedFile> Files, bool IsExpanded, bool IsProject) :
    ReviewRowViewModel(Path, Depth, Files)
{
    public string FileCountText => Files.Count == 1 ? "1 file" : $"{Files.Count} files";
}
