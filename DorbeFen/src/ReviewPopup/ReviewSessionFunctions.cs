/*
 * Builds the list of reviewed files for a review session from a review diff, and refreshes that
 * list when the diff or open buffers change. Files open in editor buffers are counted against each
 * buffer's current snapshot. Diffs for other files are grouped by path, ignoring case, and counted
 * against the file text read from disk. ToReviewSession must run on the UI thread.
 * RefreshFromReview builds a new session from ReviewDiff.Instance and pushes its files and active
 * path into an existing session. UpdateReviewedFiles keeps entries from the previous list where
 * their diffs are unchanged, so only altered files are recounted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DorbeFen.ReviewPopup;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace DorbeFen.ReviewPopup
{

    public static class ReviewSessionFunctions
    {
        public static ReviewSession ToReviewSession(this ReviewDiff review)
        {
            // Throws when called off the UI thread, before any DTE or editor state is read.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToReviewSession));

            var dte = VisualStudio.GetGlobalService<EnvDTE.DTE>(typeof(EnvDTE.DTE));
            string solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
            string activeDocument = VisualStudio.GetActiveDocumentPath(dte);
            ImmutableList<ReviewedFile> files = review.GetReviewedFiles(solutionDirectory);
            // ActiveFile is the first entry whose full path equals the editor's active document,
            // or null when none matches. The remaining arguments supply the open, keep and undo
            // actions.
            return new ReviewSession(
                files,
                files.FirstOrDefault(file => PathFunctions.PathEquals(file.FullPath, activeDocument)),
                file => VisualStudio.OpenTextBufferInEditor(file.FullPath),
                ReviewDiffFunctions.KeepFiles,
                ReviewDiffFunctions.UndoFiles);
        }

        public static void RefreshFromReview(this ReviewSession session, bool activeDocumentActivated = false)
        {
            // Builds a complete session, but only its Files and ActiveFile are read below.
            var refreshed = ReviewDiff.Instance.ToReviewSession();
            using (new CSharpLogger.LogTaskPerformance(nameof(ReviewSession) + ".PublishSnapshot (includes view-model refresh)"))
            {
                // A null ActiveFile passes a null path through.
                session.UpdateFiles(refreshed.Files, refreshed.ActiveFile?.FullPath, activeDocumentActivated);
            }
        }

        public static ImmutableList<ReviewedFile> GetReviewedFiles(this ReviewDiff review, string solutionDirectory)
        {
            using (new CSharpLogger.LogTaskPerformance(nameof(ReviewSession) + ".BuildSnapshot"))
            {
                // Buffer-backed entries come first, then disk-backed ones. Grouping ignores case,
                // so diffs for "A.cs" and "a.cs" become one entry.
                return review.TrackingDiffsByBuffer.Select(fileDiffs => fileDiffs.Key.ToReviewedFile(fileDiffs.ToImmutableList(), solutionDirectory))
                    .Concat(review.FileDiffs.GroupBy(diff => diff.File, StringComparer.OrdinalIgnoreCase).Select(fileDiffs => fileDiffs.ToReviewedFile(solutionDirectory)))
                    .ToImmutableList();
            }
        }

        public static ImmutableList<ReviewedFile> UpdateReviewedFiles(
            this ImmutableList<ReviewedFile> files,
            IEnumerable<ITextBuffer> changedBuffers,
            ReviewDiff previousReview,
            ReviewDiff review,
            string solutionDirectory)
        {
            using (new CSharpLogger.LogTaskPerformance(nameof(ReviewSession) + ".UpdateSnapshot"))
            {
                // With the same review instance, only the changed buffers need recounting (below).
                // With a new instance, each entry is checked for reuse.
                if (!ReferenceEquals(review, previousReview))
                {
                    var filesByPath = files.ToDictionary(file => file.FullPath, StringComparer.OrdinalIgnoreCase);
                    var dirtyBuffers = changedBuffers.ToImmutableHashSet();
                    // A path absent from the previous review yields an empty sequence. Since
                    // groups are never empty, SequenceEqual then fails and the entry is rebuilt.
                    var previousFileDiffs = previousReview.FileDiffs.ToLookup(diff => diff.File, StringComparer.OrdinalIgnoreCase);
                    // A buffer entry is reused only if its path was already listed, its buffer is
                    // not among the changed ones, and its tracking diffs match the previous
                    // review's.
                    return review.TrackingDiffsByBuffer.Select(fileDiffs => filesByPath.TryGetValue(fileDiffs.Key.FilePath, out var file) &&
                            !dirtyBuffers.Contains(fileDiffs.Key) &&
                            ReviewDiffFunctions.HasSameTrackingDiffs(review, previousReview, fileDiffs.Key) ?
                            file : fileDiffs.Key.ToReviewedFile(fileDiffs.ToImmutableList(), solutionDirectory))
                        .Concat(review.FileDiffs.GroupBy(diff => diff.File, StringComparer.OrdinalIgnoreCase).Select(fileDiffs =>
                            filesByPath.TryGetValue(PathFunctions.GetFullPathRelativeTo(fileDiffs.Key, solutionDirectory), out var file) &&
                                fileDiffs.SequenceEqual(previousFileDiffs[fileDiffs.Key]) ? file : fileDiffs.ToReviewedFile(solutionDirectory)))
                        .ToImmutableList();
                }

                // Rebuilds one entry per changed buffer and keys it by full path, ignoring case.
                var changedFiles = changedBuffers.Select(buffer => buffer.ToReviewedFile(
                    review.TrackingDiffsByBuffer[buffer].ToImmutableList(),
                    solutionDirectory))
                    .ToDictionary(file => file.FullPath, StringComparer.OrdinalIgnoreCase);

                // With no changed buffers the same list instance is returned. Otherwise matching
                // entries are replaced in place and order is kept. A changed buffer whose path is
                // not already listed is not added.
                return changedFiles.Count == 0
                    ? files
                    : files.Select(file => changedFiles.TryGetValue(file.FullPath, out var changedFile) ? changedFile : file).ToImmutableList();
            }
        }

        /// <summary>
        /// Produces text such as "a.cs", "src/b.cs" for logging.
        /// </summary>
        public static string ToLogText(this ImmutableList<ReviewedFile> files)
            => Strings.JoinBy(files.Select(file => Strings.Quoted(file.Path)), ", ");

        public static ReviewedFile ToReviewedFile(
            this ITextBuffer buffer,
            ImmutableList<ITrackingDiff> fileDiffs,
            string solutionDirectory)
        {
            using (new CSharpLogger.LogTaskPerformance(nameof(ReviewSession) + ".CountOpenFileLines"))
            {
                // The snapshot is read once, so the status and both counts all use the same text
                // version.
                var snapshot = buffer.CurrentSnapshot;
                return new ReviewedFile(
                    FullPath: buffer.FilePath,
                    Path: PathFunctions.GetForwardSlashPathRelativeTo(buffer.FilePath, solutionDirectory),
                    Status: ReviewDiffFunctions.IsAddedFile(fileDiffs, snapshot) ? ReviewedFileStatus.Added : ReviewedFileStatus.Modified,
                    AddedLineCount: fileDiffs.Sum(diff => ReviewDiffFunctions.GetAddedLineCount(diff, snapshot)),
                    RemovedLineCount: fileDiffs.Sum(diff => ReviewDiffFunctions.GetRemovedLineCount(diff, snapshot)));
            }
        }

        public static ReviewedFile ToReviewedFile(
            this IGrouping<string, FileTextDiff> fileDiffs,
            string solutionDirectory)
        {
            using (new CSharpLogger.LogTaskPerformance(nameof(ReviewSession) + ".ReadAndCountClosedFile"))
            {
                // The group key may be relative, so it is resolved against the solution directory
                // first.
                string fullPath = PathFunctions.GetFullPathRelativeTo(fileDiffs.Key, solutionDirectory);
                string contents = Files.ReadAllTextOrEmpty(fullPath);
                // Only diffs that pass FitsIn for the current text length are used, both for the
                // status and for the line counts.
                var visibleDiffs = fileDiffs.Select(diff => diff.Diff).Where(diff => ReviewDiffFunctions.FitsIn(diff, contents.Length)).ToImmutableList();
                return new ReviewedFile(
                    FullPath: fullPath,
                    Path: PathFunctions.GetForwardSlashPathRelativeTo(fullPath, solutionDirectory),
                    Status: ReviewDiffFunctions.IsAddedFile(visibleDiffs, contents) ? ReviewedFileStatus.Added : ReviewedFileStatus.Modified,
                    AddedLineCount: visibleDiffs.Sum(diff => ReviewDiffFunctions.GetAddedLineCount(diff, contents)),
                    RemovedLineCount: visibleDiffs.Sum(diff => ReviewDiffFunctions.GetRemovedLineCount(diff)));
            }
        }
    }
}
