/*
 * ReviewedFile is one listed file: its absolute path, its forward-slash path relative to the
 * solution, its status and its added and removed line counts, with Name and Directory taken from
 * Path. ReviewedFileMatch pairs a file with an order, a score and index lists for its name and
 * directory.
 */
using System.Collections.Immutable;
using Microsoft.VisualStudio.Threading;

namespace DorbeFen.ReviewPopup
{
    public record ReviewedFile(
        string FullPath,
        string Path,
        ReviewedFileStatus Status,
        int AddedLineCount,
        int RemovedLineCount)
    {
        public string Name => PathFunctions.GetLastPathSegment(Path);
        public string Directory => PathFunctions.GetForwardSlashDirectory(Path);
    }

    public record ReviewedFileMatch(
        ReviewedFile File,
        int Order,
        int Score,
        ImmutableList<int> NameIndices,
        ImmutableList<int> DirectoryIndices);
}
