/*
 * Keeps the code review of a solution. It records which text ranges were added, changed or
 * removed, and moves between them. It turns line diffs into review entries and applies them to
 * editor buffers. It renders removed text inline and saves the review as JSON. The review lives in
 * the shared ReviewDiff.Instance in two forms: tracking diffs, which follow live edits in open
 * buffers, and file diffs, which hold plain offsets into a file's saved text. TrackFile moves a
 * file's entries into tracking diffs when the file opens, and UntrackFile moves them back when it
 * closes. Keep and undo operations remove entries from the instance, and undo also restores the
 * old text.
 */
using CSharpLogger;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Run = System.Windows.Documents.Run;

namespace DorbeFen;

public static class ReviewDiffFunctions {
    /// <summary>
    /// Key into each buffer's property bag for the number of views showing that buffer.
    /// TrackOpenedFiles reads it to decide which reviewed files already need tracking diffs. A
    /// private object instance is used so that no other code can collide with the key.
    /// </summary>
    private static readonly object OpenedViewCountKey = new();
    /// <summary>
    /// Key into each buffer's property bag for the snapshot recorded by SetLastSavedSnapshot.
    /// ToFileTextDiff reads it so that offsets written for a file refer to its saved text and not
    /// to unsaved edits.
    /// </summary>
    private static readonly object LastSavedSnapshotKey = new();

    /// <summary>
    /// Moves the caret to the next or previous diff in the current file. If there is none in that
    /// direction, it falls through to GoToReviewFile, which continues in the neighbouring reviewed
    /// file.
    /// </summary>
    public static void GoToReviewDiff(this IWpfTextView view, ReviewDiffDirection direction) {
        // The document buffer is used because tracking diffs are looked up by the buffer that
        // holds the file, not by the view's projected buffer.
        var snapshot = view.TextDataModel.DocumentBuffer.CurrentSnapshot;
        // Mapping the caret onto the document buffer can fail on one side of a projection
        // boundary, so the other affinity is tried next. If both fail, the search in this file is
        // skipped and the command goes straight to the next file.
        var caretPosition = view.Caret.Position.Point.GetPoint(snapshot, PositionAffinity.Successor)
            ?? view.Caret.Position.Point.GetPoint(snapshot, PositionAffinity.Predecessor);
        var outliningManagerService = VisualStudio.GetGlobalService<IComponentModel>(typeof(SComponentModel)).GetService<IOutliningManagerService>();

        // TryGetReviewDiff compares strictly, so a diff starting exactly at the caret is never
        // picked again, and repeating the command always advances.
        if ( caretPosition != null
          && ReviewDiff.Instance.TrackingDiffsByBuffer[snapshot.TextBuffer].TryGetReviewDiff(snapshot, caretPosition.Value.Position, direction, out var reviewDiff) ) {
            view.GoToReviewDiff(reviewDiff, outliningManagerService);
            return;
        }

        view.GoToReviewFile(direction);
    }

    /// <summary>
    /// Opens the next or previous file under review at its first or last diff.
    /// </summary>
    public static void GoToReviewFile(this IWpfTextView view, ReviewDiffDirection direction) {
        // The outlining service is fetched here because the diff it needs to reveal lives in a
        // different view, the one about to be opened.
        var outliningManagerService = VisualStudio.GetGlobalService<IComponentModel>(typeof(SComponentModel)).GetService<IOutliningManagerService>();
        // Returns silently when there is no other reviewed file to move to.
        if ( !ReviewDiff.Instance.TryGetReviewFile(view.TextDataModel.DocumentBuffer.FilePath, VisualStudio.GetSolutionDirectoryOrEmpty(), ReviewToolWindowSettings.GetViewMode(), direction, out var reviewFile) )
            return;

        // Opens or activates the file's editor. The buffer taken from it is then used to look up
        // that file's tracking diffs.
        var reviewView = VisualStudio.OpenWpfTextViewInEditor(reviewFile);
        var reviewBuffer = reviewView.TextDataModel.DocumentBuffer;
        // -1 for Next and int.MaxValue for Previous turn the strict comparisons in
        // TryGetReviewDiff into "first diff in the file" and "last diff in the file"; a diff
        // starting at position 0 still qualifies because 0 > -1.
        if ( ReviewDiff.Instance.TrackingDiffsByBuffer[reviewBuffer].TryGetReviewDiff(
            reviewBuffer.CurrentSnapshot,
            direction == ReviewDiffDirection.Next ? -1 : int.MaxValue,
            direction,
            out var nextReviewDiff
        ) ) {
            reviewView.GoToReviewDiff(nextReviewDiff, outliningManagerService);
        }
    }

    public static void KeepReviewFile(this IWpfTextView view) {
        view.GetReviewDiffs().KeepDiffs();

        view.GoToReviewDiff(ReviewDiffDirection.Next);
    }

    /// <summary>
    /// Sorts diffs by where their new text starts in the given snapshot. Next takes the first diff
    /// starting after fromPosition, and Previous takes the last one starting before it. For diffs
    /// starting at 10, 40 and 90 with fromPosition 40, Next gives 90 and Previous gives 10. When
    /// none qualifies, result is null and false is returned.
    /// </summary>
    public static bool TryGetReviewDiff(this IEnumerable<ITrackingDiff> diffs, ITextSnapshot snapshot, int fromPosition, ReviewDiffDirection direction, out ITrackingDiff result) {
        var orderedDiffs = diffs.OrderBy(diff => diff.GetNewTextSpan(snapshot).Start);
        result = direction == ReviewDiffDirection.Next
            ? orderedDiffs.FirstOrDefault(diff => diff.GetNewTextSpan(snapshot).Start.Position > fromPosition)
            : orderedDiffs.LastOrDefault(diff => diff.GetNewTextSpan(snapshot).Start.Position < fromPosition);

        return result != null;
    }

    /// <summary>
    /// Picks the neighbouring file in the review list as it is shown for viewMode. The list wraps
    /// around at both ends, and the search starts from currentFile.
    /// </summary>
    public static bool TryGetReviewFile(this ReviewDiff review, string? currentFile, string solutionDirectory, ReviewPopup.ReviewViewMode viewMode, ReviewDiffDirection direction, out string result) {
        // Files come from both forms of the review: open buffers with tracking diffs, and file
        // diffs resolved against the solution directory. They are deduplicated ignoring case.
        var files = review.TrackingDiffsByBuffer
            .Select(fileDiffs => fileDiffs.Key.FilePath)
            .Concat(review.FileDiffs.Select(diff => diff.GetFullPath(solutionDirectory)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToImmutableList();

        // A current file that is not under review is still added to the rows. This gives it a
        // place in the sort order, so navigation starts from where it would appear.
        var isCurrentReviewed = files.Any(file => PathFunctions.PathEquals(file, currentFile));
        var rows = ReviewPopup.ReviewPopupFunctions
            .OrderAsReviewRows(isCurrentReviewed || currentFile.IsNullOrWhiteSpace() ? files : files.Add(currentFile!), solutionDirectory, viewMode);

        // Previous is handled by reversing the rows, so the remaining logic only ever looks
        // forward.
        var orderedRows = direction == ReviewDiffDirection.Next ? rows : rows.Reverse();
        // Rows after the current one come first, then the whole list again, which makes the search
        // wrap. For rows A, B, C and current B, Next yields C and Previous yields A. If no row
        // matches the current file, SkipWhile consumes everything and the first row in direction
        // order wins. When the current file is reviewed it may be returned itself, for example
        // when it is the only file. A file that is not reviewed is never returned.
        result = orderedRows.SkipWhile(file => !PathFunctions.PathEquals(file, currentFile)).Skip(1).Concat(orderedRows)
            .FirstOrDefault(file => isCurrentReviewed || !PathFunctions.PathEquals(file, currentFile));

        return result != null;
    }

    /// <summary>
    /// Places the caret at the start of a diff, reveals it, and gives the editor focus.
    /// GetDiffMarginSpans maps the diff's document span into the view.
    /// </summary>
    public static void GoToReviewDiff(this IWpfTextView view, ITrackingDiff diff, IOutliningManagerService outliningManagerService) {
        var newSnapshotSpan = diff.GetNewTextSpan(view.TextDataModel.DocumentBuffer.CurrentSnapshot);
        var diffSpan = view.GetDiffMarginSpans(newSnapshotSpan).FirstOrDefault();
        // A default SnapshotSpan has no snapshot, which means the diff could not be mapped into
        // this view, so nothing moves.
        if ( diffSpan.Snapshot == null )
            return;
        // A zero-length span at the diff start is used so that expanding and centering target the
        // first line of the diff and not its whole extent.
        var diffSpanStart = new SnapshotSpan(diffSpan.Start, 0);

        var outliningManager = outliningManagerService.GetOutliningManager(view);
        // Expands collapsed outlining regions over the diff start so the caret does not land
        // inside hidden text. The manager can be null for views without outlining.
        outliningManager?.ExpandAll(diffSpanStart, _ => true);

        // Clearing the selection first keeps a stale selection from staying highlighted around the
        // old caret position.
        view.Selection.Clear();
        view.Caret.MoveTo(diffSpan.Start);
        view.ViewScroller.EnsureSpanVisible(diffSpanStart, EnsureSpanVisibleOptions.AlwaysCenter);
        view.VisualElement.Focus();

        if ( diffSpan.Start.Position == 0 )
            view.RevealSpaceAboveFirstLine();
    }

    /// <summary>
    /// Diffs two strings line by line, with locality 0 and trailing whitespace not ignored. A line
    /// that differs only in trailing spaces therefore counts as changed.
    /// </summary>
    public static IHierarchicalDifferenceCollection GetHierarchicalDifferenceCollection(this ITextDifferencingService differ, string oldText, string newText) {
        using var performanceLog = new LogTaskPerformance("ReviewDiff.ComputeTextDiff");
        return differ.DiffStrings(oldText, newText, new StringDifferenceOptions(StringDifferenceTypes.Line, 0, false));
    }

    /// <summary>
    /// Applies every difference as one buffer edit: each left span in the current text is replaced
    /// by the matching right span's text from newText. All spans in a single ITextEdit refer to the
    /// edit's starting snapshot, so the loop order does not shift offsets.
    /// </summary>
    public static ITextSnapshot ApplyTextDifferences(this IHierarchicalDifferenceCollection differences, ITextBuffer textBuffer, string newText) {
        using var performanceLog = new LogTaskPerformance("ReviewDiff.ApplyTextDifferences (includes buffer events)");
        using var edit = textBuffer.CreateEdit();

        foreach ( var difference in differences ) {
            var oldSpan = differences.LeftDecomposition.GetSpanInOriginal(difference.Left);
            var newSpan = differences.RightDecomposition.GetSpanInOriginal(difference.Right);

            edit.ReplaceOrThrow(oldSpan, newSpan.GetText(newText));
        }

        var newSnapshot = edit.Apply();
        // A canceled edit leaves the buffer untouched. Throwing here stops the caller from
        // recording diffs against a snapshot that was never produced.
        if ( edit.Canceled )
            throw new InvalidOperationException("Visual Studio canceled the text edit; the previous review is unchanged.");
        return newSnapshot;
    }

    /// <summary>
    /// Convenience overload that takes the differencing service from the global service provider.
    /// </summary>
    public static ImmutableList<ITextDiff> GetTextDiffs(string oldText, string newText) =>
        VisualStudio.GetTextDifferencingService().GetHierarchicalDifferenceCollection(oldText, newText).GetTextDiffs(oldText);

    /// <summary>
    /// Converts each difference into an ITextDiff with spans in the original strings. Removals that
    /// carry only whitespace come back as null and are dropped here.
    /// </summary>
    public static ImmutableList<ITextDiff> GetTextDiffs(this IHierarchicalDifferenceCollection differences, string oldText) => [
        ..
        differences.Select(difference => difference.DifferenceType.ToTextDiff(
                differences.LeftDecomposition.GetSpanInOriginal(difference.Left),
                differences.RightDecomposition.GetSpanInOriginal(difference.Right),
                oldText
            ))
            .Where(diff => diff is not null)
    ];

    /// <summary>
    /// Add keeps the new span. Change keeps the new span plus the old text it replaced. Remove
    /// keeps the insertion point in the new text plus the removed text. A removal of only blank
    /// lines, such as "\n\n", yields null, so it never becomes a review entry.
    /// </summary>
    public static ITextDiff? ToTextDiff(this DifferenceType type, Span oldSpan, Span newSpan, string oldText) {
        return type switch {
            DifferenceType.Add => new AddedTextDiff(newSpan),
            DifferenceType.Change => new ChangedTextDiff(newSpan, oldText.Substring(oldSpan.Start, oldSpan.Length)),
            DifferenceType.Remove => oldText.Substring(oldSpan.Start, oldSpan.Length) is { } removedText && removedText.IsNotNullOrWhiteSpace()
                ? new RemovedTextDiff(newSpan.Start, removedText)
                : null,
            _ => throw new InvalidOperationException($"Unknown difference type: {type}"),
        };
    }

    /// <summary>
    /// Replaces the buffer's text with newText while keeping the review relative to the text that
    /// existed before any reviewed change. The existing tracking diffs are first undone on a string
    /// to rebuild that baseline. The new review diffs come from diffing baseline against newText,
    /// so changes accumulate instead of stacking. The buffer itself is changed only by the minimal
    /// diff from its current text to newText.
    /// </summary>
    public static ReviewDiff ApplyWithTrackingDiffs(this ReviewDiff review, ITextBuffer buffer, string newText, ITextDifferencingService differ) {
        var snapshot = buffer.CurrentSnapshot;
        var oldText = snapshot.GetText();

        // Identical text returns the same review instance, and no edit happens.
        if ( oldText == newText )
            return review;

        var oldTrackingDiffs = review.TrackingDiffsByBuffer[buffer].ToImmutableList();
        // UndoTextDiffs throws on overlapping or out-of-range diffs before the buffer is touched.
        // The review and the buffer then both stay as they were.
        var oldTextWithoutTrackingDiffs = oldText.UndoTextDiffs(oldTrackingDiffs.Select(diff => diff.GetTextDiff(snapshot)));
        // Example: the baseline has line A, the buffer has A plus an added line B, and newText has
        // A, B, C. Diffing from the baseline reports B and C as added, instead of keeping B's old
        // entry and adding C on top.
        var newTextDiffs = differ
            .GetHierarchicalDifferenceCollection(oldTextWithoutTrackingDiffs, newText)
            .GetTextDiffs(oldTextWithoutTrackingDiffs);
        // This second diff is separate from the first, because the buffer holds the reviewed text
        // and not the baseline. Applying only real changes keeps untouched ranges and their
        // tracking points in place.
        var newSnapshot = differ
            .GetHierarchicalDifferenceCollection(oldText, newText)
            .ApplyTextDifferences(buffer, newText);

        return new ReviewDiff(
            review.TrackingDiffs.RemoveRange(oldTrackingDiffs).AddRange(newTextDiffs.Select(diff => diff.ToTrackingDiff(newSnapshot))),
            review.FileDiffs
        );
    }

    /// <summary>
    /// Yields the diffs that touch any of the spans. A diff crossing several spans of the
    /// collection is yielded once for each span it touches.
    /// </summary>
    public static IEnumerable<ITrackingDiff> Intersecting(this IEnumerable<ITrackingDiff> diffs, NormalizedSnapshotSpanCollection spans) {
        foreach ( var span in spans ) {
            foreach ( var diff in diffs.Intersecting(span) )
                yield return diff;
        }
    }

    /// <summary>
    /// Filters by buffer first, because a tracking span of another buffer cannot be translated to
    /// this snapshot.
    /// </summary>
    public static IEnumerable<ITrackingDiff> Intersecting(this IEnumerable<ITrackingDiff> diffs, SnapshotSpan snapshotSpan)
        => diffs.WithTextBuffer(snapshotSpan.Snapshot.TextBuffer).Where(diff => snapshotSpan.Intersects(diff));

    public static IEnumerable<ITrackingDiff> WithTextBuffer(this IEnumerable<ITrackingDiff> trackingDiffs, ITextBuffer buffer) {
        foreach ( var trackingDiff in trackingDiffs ) {
            if ( trackingDiff.GetTextBuffer() == buffer )
                yield return trackingDiff;
        }
    }

    /// <summary>
    /// Each tracking diff kind stores its buffer through its tracking span or point. An unknown
    /// kind throws.
    /// </summary>
    public static ITextBuffer GetTextBuffer(this ITrackingDiff trackingDiff) => trackingDiff switch {
        AddedTrackingDiff addedDiff => addedDiff.AddedTextSpan.TextBuffer,
        RemovedTrackingDiff removedDiff => removedDiff.RemovePoint.TextBuffer,
        ChangedTrackingDiff changedDiff => changedDiff.NewTextSpan.TextBuffer,
        _ => throw new InvalidOperationException("Unknown tracking diff type: " + trackingDiff.GetType().Name),
    };

    /// <summary>
    /// A removal is tested as a zero-length span at its tracked point. Span.IntersectsWith counts
    /// touching spans, so a removal at position 20 intersects the span 10..20.
    /// </summary>
    public static bool Intersects(this SnapshotSpan snapshotSpan, ITrackingDiff trackingDiff) => trackingDiff switch {
        AddedTrackingDiff addedDiff => snapshotSpan.IntersectsWith(addedDiff.AddedTextSpan.GetSpan(snapshotSpan.Snapshot)),
        RemovedTrackingDiff removedDiff => snapshotSpan.IntersectsWith(new Span(removedDiff.RemovePoint.GetPosition(snapshotSpan.Snapshot), 0)),
        ChangedTrackingDiff changedDiff => snapshotSpan.IntersectsWith(changedDiff.NewTextSpan.GetSpan(snapshotSpan.Snapshot)),
        _ => throw new InvalidOperationException("Unknown tracking diff type: " + trackingDiff.GetType().Name),
    };

    /// <summary>
    /// Returns the range where removed text belongs together with that text: an empty span for a
    /// pure removal, or the replacing text's span for a change. Additions return null.
    /// </summary>
    public static (SnapshotSpan Span, string RemovedText)? GetRemoval(this ITrackingDiff diff, ITextSnapshot snapshot) => diff switch {
        RemovedTrackingDiff removedDiff => (new SnapshotSpan(removedDiff.RemovePoint.GetPoint(snapshot), 0), removedDiff.RemovedText),
        ChangedTrackingDiff changedDiff => (changedDiff.NewTextSpan.GetSpan(snapshot), changedDiff.RemovedText),
        _ => null,
    };

    /// <summary>
    /// Hides removals whose text is empty or whitespace. A change that replaced only blank text
    /// then shows no removed text and contributes no removed lines.
    /// </summary>
    public static (SnapshotSpan Span, string RemovedText)? GetShownRemoval(this ITrackingDiff diff, ITextSnapshot snapshot) =>
        diff.GetRemoval(snapshot) is var removal && removal is { RemovedText: var removedText } && removedText.IsNotNullOrWhiteSpace() ? removal : null;

    /// <summary>
    /// Accepts diffs by removing them from the shared review without touching any text. An empty
    /// input only logs.
    /// </summary>
    public static void KeepDiffs(this IEnumerable<ITrackingDiff> diffs) {
        using var performanceLog = PerformanceLogFunctions.Measure(nameof(KeepDiffs));
        var trackingDiffs = diffs.ToImmutableList();
        if ( trackingDiffs.IsEmpty ) {
            LoggerFunctions.Log("No diffs to keep");
            return;
        }

        LoggerFunctions.Log("Keeping diffs. " + trackingDiffs.ToLogProperties());
        ReviewDiff.RemoveInstanceDiffs(trackingDiffs);
    }

    /// <summary>
    /// Reverts diffs in their buffers, saves each affected document, and then removes the diffs
    /// from the shared review.
    /// </summary>
    public static void UndoDiffs(this IEnumerable<ITrackingDiff> diffs) {
        var undoneDiffs = diffs.ToImmutableList();
        if ( undoneDiffs.IsEmpty ) {
            LoggerFunctions.Log("No diffs to undo");
            return;
        }

        LoggerFunctions.Log("Undoing diffs. " + undoneDiffs.ToLogProperties());
        using var performanceLog = new LogTaskPerformance("UndoDiffs");

        // Diffs are grouped per buffer so that each buffer gets a single edit. Positions are
        // resolved against that edit's starting snapshot, so the order inside a group does not
        // matter.
        foreach ( var fileDiffs in undoneDiffs.GroupBy(diff => diff.GetTextBuffer()) ) {
            // If Undo throws for one diff, the edit is disposed without being applied. That buffer
            // stays unchanged, but buffers handled in earlier groups keep their reverted text.
            using ( var edit = fileDiffs.Key.CreateEdit() ) {
                foreach ( var diff in fileDiffs )
                    diff.Undo(edit);
                edit.Apply();
            }

            VisualStudio.SaveOpenedDocument(fileDiffs.Key.FilePath);
        }

        // The review is updated only after every buffer edit succeeded, so a throw above leaves
        // all the diffs still under review.
        ReviewDiff.RemoveInstanceDiffs(undoneDiffs);

        performanceLog.TaskResult = $"Undid {undoneDiffs.Count} diff(s), {ReviewDiff.Instance.TrackingDiffs.Count} diff(s) left under review";
    }

    /// <summary>
    /// Summarizes the number of diffs and the distinct file names for log lines.
    /// </summary>
    private static string ToLogProperties(this ImmutableList<ITrackingDiff> diffs)
        => $"diffs={diffs.Count}, files={diffs.Select(diff => diff.GetTextBuffer().FilePath.GetFileName().Quoted()).Distinct().JoinBy(", ")}";

    /// <summary>
    /// Reverses one diff inside an open edit. Added text is deleted, a change's new span is
    /// replaced by the old text, and removed text is inserted back at its tracked point.
    /// </summary>
    public static void Undo(this ITrackingDiff diff, ITextEdit edit) {
        switch ( diff ) {
            case AddedTrackingDiff addedDiff:
                edit.DeleteOrThrow(addedDiff.AddedTextSpan.GetSpan(edit.Snapshot));
                break;
            case ChangedTrackingDiff changedDiff:
                edit.ReplaceOrThrow(changedDiff.NewTextSpan.GetSpan(edit.Snapshot), changedDiff.RemovedText);
                break;
            case RemovedTrackingDiff removedDiff:
                edit.InsertOrThrow(removedDiff.RemovePoint.GetPosition(edit.Snapshot), removedDiff.RemovedText);
                break;
            default:
                throw new InvalidOperationException("Unknown tracking diff type: " + diff.GetType().Name);
        }
    }

    /// <summary>
    /// Removals add no lines. Otherwise the new span's current text is counted, ignoring a trailing
    /// newline.
    /// </summary>
    public static int GetAddedLineCount(this ITrackingDiff diff, ITextSnapshot snapshot) => diff is RemovedTrackingDiff ? 0 : diff.GetNewTextSpan(snapshot).GetText().GetLineCountWithoutTrailingNewLine();

    /// <summary>
    /// Uses the shown removal, so whitespace-only removed text counts as zero lines.
    /// </summary>
    public static int GetRemovedLineCount(this ITrackingDiff diff, ITextSnapshot snapshot) => diff.GetShownRemoval(snapshot) is (_, var removedText) ? removedText.GetLineCountWithoutTrailingNewLine() : 0;

    /// <summary>
    /// A file counts as added when every diff is an addition and the merged spans cover the whole
    /// snapshot. Spans 0..80 and 80..120 in a 120-character file give 120 == 120, which is true.
    /// With no diffs, the result is true only for an empty snapshot.
    /// </summary>
    public static bool IsAddedFile(this IEnumerable<ITrackingDiff> fileDiffs, ITextSnapshot snapshot) {
        if ( !fileDiffs.All(diff => diff is AddedTrackingDiff) )
            return false;

        var addedFilesDiffCount = new NormalizedSnapshotSpanCollection(fileDiffs.Select(diff => diff.GetNewTextSpan(snapshot))).Sum(span => span.Length);
        return addedFilesDiffCount == snapshot.Length;
    }

    /// <summary>
    /// Collects the new text of additions and changes, maps it from the document buffer up to the
    /// view's top snapshot for highlighting, and skips removals. One document span can map to
    /// several view spans across projection boundaries.
    /// </summary>
    public static NormalizedSnapshotSpanCollection GetAddedSpans(this ITextView view)
        => new(view.TextSnapshot, ReviewDiff.Instance.TrackingDiffsByBuffer[view.TextDataModel.DocumentBuffer]
            .Select(diff => diff switch {
                AddedTrackingDiff addedDiff => addedDiff.AddedTextSpan,
                ChangedTrackingDiff changedDiff => changedDiff.NewTextSpan,
                _ => null,
            })
            .Where(span => span is not null)
            .SelectMany(span => view.BufferGraph.MapUpToSnapshot(span!.GetSpan(span.TextBuffer.CurrentSnapshot), SpanTrackingMode.EdgeExclusive, view.TextSnapshot))
            .Select(span => span.Span)
        );

    /// <summary>
    /// Turns formatted lines that overlap added text into vertical pixel bands for drawing. Each
    /// band covers the line's text plus the smallest space any line has above and below its text.
    /// The extra space that adornments reserve above a line is therefore left out.
    /// </summary>
    public static List<(double Top, double Bottom)> GetAddedLineBands(this ITextViewLineCollection lines, NormalizedSnapshotSpanCollection addedSpans) {
        // TextTop - Top is the space a line reserves above its text, for example for a
        // removed-text adornment. Taking the minimum keeps only the spacing common to all lines.
        var headerOffset = lines.Min(line => line.TextTop - line.Top);
        var footerOffset = lines.Min(line => line.Bottom - line.TextBottom);
        var bands = new List<(double Top, double Bottom)>();

        foreach ( var line in lines.Where(line => addedSpans.OverlapsWith(line.ExtentIncludingLineBreak)) ) {
            var top = line.TextTop - headerOffset;
            var bottom = line.TextBottom + footerOffset;

            // Lines arrive in top-to-bottom order, so only the last band can touch the next line.
            // Gaps under half a pixel come from rounding and are merged: a band 0..15 followed by
            // a line at 15.2..30 becomes 0..30.
            if ( bands.Count > 0 && top - bands[^1].Bottom < 0.5 )
                bands[^1] = (bands[^1].Top, bottom);
            else
                bands.Add((top, bottom));
        }

        return bands;
    }

    /// <summary>
    /// Runs action whenever the shared review changes the diffs of this view's buffer. Changes that
    /// affect only other files are ignored.
    /// </summary>
    public static void OnReviewDiffChanged(this ITextView view, Action action) {
        void OnReviewDiffInstanceChanged(ReviewDiff previousReview, ReviewDiff review) {
            if ( !review.HasSameTrackingDiffs(previousReview, view.TextDataModel.DocumentBuffer) )
                action();
        }

        ReviewDiff.ReviewDiffInstanceChanged += OnReviewDiffInstanceChanged;
        // Unsubscribing on close matters because the static event would otherwise keep the closed
        // view and its handler alive.
        view.Closed += (_, _) => ReviewDiff.ReviewDiffInstanceChanged -= OnReviewDiffInstanceChanged;
    }

    /// <summary>
    /// Compares element by element in order, so the same diffs in a different order count as a
    /// change.
    /// </summary>
    public static bool HasSameTrackingDiffs(this ReviewDiff review, ReviewDiff previousReview, ITextBuffer buffer) => review.TrackingDiffsByBuffer[buffer].SequenceEqual(previousReview.TrackingDiffsByBuffer[buffer]);

    /// <summary>
    /// Runs after the current layout through the dispatcher, because right after a caret move the
    /// layout may not yet include the adornment space. If the buffer's first line is visible but
    /// its top is above the viewport, the view is scrolled down by the hidden pixels.
    /// </summary>
    public static void RevealSpaceAboveFirstLine(this IWpfTextView view) =>
        view.VisualElement.Dispatcher.BeginInvoke(() => {
            // A closed view or one in the middle of a layout cannot be queried or scrolled safely,
            // so the adjustment is skipped.
            if ( view.IsClosed || view.InLayout )
                return;

            var firstLine = view.TextViewLines.FirstVisibleLine;
            if ( firstLine.Start.Position == 0 && firstLine.Top < view.ViewportTop )
                view.ViewScroller.ScrollViewportVerticallyByPixels(view.ViewportTop - firstLine.Top);
        });

    /// <summary>
    /// Builds an inter-line adornment that shows removed text above or below a line. Its height is
    /// text.GetLineCount() times the view's line height, so the reserved space matches the rendered
    /// lines.
    /// </summary>
    public static InterLineAdornmentTag CreateRemovedTextTag(this string text, ImmutableList<ClassifiedSpan> classifications, Func<string, Brush?> getForeground, ITextView view, bool isAboveLine) =>
        new(
            (_, wpfView, _) => {
                using var performanceLog = new LogTaskPerformance("RemovedTextTagger.CreateAdornment");
                // Font, size and line height are copied from the view so the removed lines line up
                // with real editor lines. Opacity dims them.
                var defaultTextProperties = wpfView.FormattedLineSource.DefaultTextProperties;
                var removedTextView = new TextBlock {
                    FontFamily = defaultTextProperties.Typeface.FontFamily,
                    FontSize = defaultTextProperties.FontRenderingEmSize,
                    Foreground = defaultTextProperties.ForegroundBrush,
                    LineHeight = wpfView.LineHeight,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    Opacity = ReviewDiffBrushes.RemovedTextOpacity,
                    Margin = new Thickness(wpfView.FormattedLineSource.BaseIndentation, 0, 0, 0),
                };
                // Adds syntax-colored runs from the classified spans. Ranges without a
                // classification keep the default foreground.
                removedTextView.Inlines.AddRange(text.ToRuns(classifications, getForeground));

                var border = new Border {
                    Background = ReviewDiffBrushes.RemovedBackground,
                    IsHitTestVisible = false,
                    Child = removedTextView,
                };
                // Binding MinWidth to the view's ActualWidth stretches the background across the
                // whole view, even for short removed lines.
                border.SetBinding(FrameworkElement.MinWidthProperty, new System.Windows.Data.Binding(nameof(FrameworkElement.ActualWidth)) { Source = wpfView.VisualElement });
                return border;
            },
            isAboveLine,
            text.GetLineCount() * view.LineHeight,
            HorizontalPositioningMode.TextRelative,
            0,
            null
        );

    /// <summary>
    /// Splits text into WPF runs following classification spans sorted by start. Each span is
    /// clamped to the text and to after the previous run, so overlapping or out-of-range spans
    /// never duplicate or overrun text. Gaps and the tail become plain runs. For "int x;" with a
    /// keyword at 0..3 and an identifier at 4..5, the runs are "int" (colored), " ", "x" (colored)
    /// and ";".
    /// </summary>
    public static IEnumerable<Run> ToRuns(this string text, IEnumerable<ClassifiedSpan> classifications, Func<string, Brush?> getForeground) {
        var nextStart = 0;

        foreach ( var classification in classifications ) {
            var start = Math.Max(classification.TextSpan.Start, nextStart);
            var end = Math.Min(classification.TextSpan.End, text.Length);
            if ( end <= start )
                continue;

            if ( start > nextStart )
                yield return new Run(text[nextStart..start]);

            yield return new Run(text[start..end]) { Foreground = getForeground(classification.ClassificationType) };
            nextStart = end;
        }

        if ( nextStart < text.Length )
            yield return new Run(text[nextStart..]);
    }

    /// <summary>
    /// Colors removed text by splicing it back into an in-memory copy of the document in place of
    /// the text that replaced it, so the classifier sees real syntax context. The workspace itself
    /// is not modified. Additive classifications, which overlay a base type, are dropped, so each
    /// character gets a single color.
    /// </summary>
    public static async Task<ImmutableList<ClassifiedSpan>> ClassifyRemovedTextAsync(this Document document, Span replacedSpan, string removedText) {
        var sourceText = await document.GetTextAsync();
        var documentWithRemovedText = document.WithText(sourceText.WithChanges(new Microsoft.CodeAnalysis.Text.TextChange(new TextSpan(replacedSpan.Start, replacedSpan.Length), removedText)));
        var removedTextSpan = new TextSpan(replacedSpan.Start, removedText.Length);

        return (await Classifier.GetClassifiedSpansAsync(documentWithRemovedText, removedTextSpan))
            .Where(classification => !ClassificationTypeNames.AdditiveTypeNames.Contains(classification.ClassificationType))
            .Select(classification => new ClassifiedSpan(classification.ClassificationType, new TextSpan(classification.TextSpan.Start - replacedSpan.Start, classification.TextSpan.Length)))
            .OrderBy(classification => classification.TextSpan.Start)
            .ToImmutableList();
    }

    /// <summary>
    /// Compares the file diff's path, resolved against the solution directory, with the tracking
    /// diff's absolute file path.
    /// </summary>
    public static bool IsSameFile(this FileTextDiff fileTextDiff, ITrackingDiff tracking, string solutionDirectory) => PathFunctions.PathEquals(fileTextDiff.GetFullPath(solutionDirectory), tracking.File);

    public static string GetFullPath(this FileTextDiff fileTextDiff, string solutionDirectory) => PathFunctions.GetFullPathRelativeTo(fileTextDiff.File, solutionDirectory);

    /// <summary>
    /// Flattens the whole review into file diffs for saving. Tracking diffs are converted using
    /// each buffer's last saved snapshot.
    /// </summary>
    public static IEnumerable<FileTextDiff> AsFileTextDiffs(this ReviewDiff review, string solutionDirectory) =>
        review.FileDiffs.Concat(review.TrackingDiffs.Select(diff => diff.ToFileTextDiff(solutionDirectory)));

    /// <summary>
    /// Offsets come from the last saved snapshot, so they match the file on disk. When no save was
    /// recorded, the current snapshot is used.
    /// </summary>
    public static FileTextDiff ToFileTextDiff(this ITrackingDiff trackingDiff, string solutionDirectory) =>
        new(
            trackingDiff.GetSolutionFile(solutionDirectory),
            trackingDiff.GetTextDiff(trackingDiff.GetTextBuffer().GetLastSavedSnapshot())
        );

    /// <summary>
    /// Resolves a tracking diff to plain offsets in the given snapshot, keeping the removed text.
    /// </summary>
    public static ITextDiff GetTextDiff(this ITrackingDiff trackingDiff, ITextSnapshot snapshot) => trackingDiff switch {
        AddedTrackingDiff addedDiff => new AddedTextDiff(addedDiff.AddedTextSpan.GetSpan(snapshot).Span),
        RemovedTrackingDiff removedDiff => new RemovedTextDiff(removedDiff.RemovePoint.GetPosition(snapshot), removedDiff.RemovedText),
        ChangedTrackingDiff changedDiff => new ChangedTextDiff(changedDiff.NewTextSpan.GetSpan(snapshot).Span, changedDiff.RemovedText),
        _ => throw new InvalidOperationException("Unknown tracking diff type: " + trackingDiff.GetType().Name),
    };

    /// <summary>
    /// Saves on the thread pool after previousSave completes, so chained saves write in order. Any
    /// error is logged, not thrown. If previousSave itself faults, that is caught too, and this
    /// save does not run.
    /// </summary>
    public static async Task SaveReviewDiffAsync(this ImmutableList<FileTextDiff> fileDiffs, string solutionDirectory, Task previousSave) {
        await TaskScheduler.Default;

        try {
            await previousSave.ConfigureAwait(false);
            fileDiffs.SaveReviewDiff(solutionDirectory);
        } catch ( Exception exception ) {
            LoggerFunctions.LogError("Failed to save the review diff. solutionDirectory=" + solutionDirectory.Quoted(), exception);
        }
    }

    /// <summary>
    /// Writes the review JSON for the solution. An empty review deletes the file instead of writing
    /// an empty list. No solution directory means nothing is written and null is returned.
    /// </summary>
    public static string? SaveReviewDiff(this ImmutableList<FileTextDiff> fileDiffs, string solutionDirectory) {
        using var performanceLog = new LogTaskPerformance("ReviewDiff.SaveReviewDiff (background)");
        if ( solutionDirectory.IsNullOrWhiteSpace() )
            return null;

        var reviewDiffFile = solutionDirectory.GetReviewDiffFile();
        return fileDiffs.IsEmpty ? Files.DeleteFileIfExists(reviewDiffFile) : fileDiffs.ToJson().WriteAllTextToFile(reviewDiffFile);
    }

    /// <summary>
    /// The review file lives under the solution's .vs folder.
    /// </summary>
    public static string GetReviewDiffFile(this string solutionDirectory) => PathFunctions.AppendPath(solutionDirectory, ".vs/CalsaLia/ReviewDiff.json");

    /// <summary>
    /// Loads only file diffs. Tracking diffs start empty and are created once files are open. A
    /// missing or empty file gives an empty review, while a malformed one throws to the caller.
    /// </summary>
    public static ReviewDiff LoadReviewDiff(this string solutionDirectory) {
        var json = solutionDirectory.IsNullOrWhiteSpace() ? "" : Files.ReadAllTextOrEmpty(solutionDirectory.GetReviewDiffFile());

        return new ReviewDiff(
            ImmutableList.Create<ITrackingDiff>(),
            json.IsNullOrWhiteSpace() ? ImmutableList.Create<FileTextDiff>() : json.ParseJsonNode().GetReviewDiffs().ToImmutableList()
        );
    }

    /// <summary>
    /// Produces {"diffs": [...]} with one object per file diff, indented.
    /// </summary>
    public static string ToJson(this IEnumerable<FileTextDiff> diffs) => new { diffs = diffs.Select(ToJsonObject) }.ToIndentedJson();

    /// <summary>
    /// Keys are snake_case. Additions and changes store start and length of the new text, and a
    /// removal stores the position where its text was. For example, a change appears as file, type
    /// "changed", start 12, length 5 and removed_text.
    /// </summary>
    public static object ToJsonObject(this FileTextDiff reviewDiff) => reviewDiff.Diff switch {
        AddedTextDiff addedDiff => new {
            file = reviewDiff.File,
            type = "added",
            start = addedDiff.AddedTextSpan.Start,
            length = addedDiff.AddedTextSpan.Length,
        },
        ChangedTextDiff changedDiff => new {
            file = reviewDiff.File,
            type = "changed",
            start = changedDiff.NewTextSpan.Start,
            length = changedDiff.NewTextSpan.Length,
            removed_text = changedDiff.RemovedText,
        },
        RemovedTextDiff removedDiff => new {
            file = reviewDiff.File,
            type = "removed",
            position = removedDiff.RemovePosition,
            removed_text = removedDiff.RemovedText,
        },
        _ => throw new InvalidOperationException("Unknown text diff type: " + reviewDiff.Diff?.GetType().Name),
    };

    /// <summary>
    /// Reads each element of the "diffs" array back into a file diff.
    /// </summary>
    public static IEnumerable<FileTextDiff> GetReviewDiffs(this JsonNode json) => json.Select("diffs", GetFileTextDiff);

    public static FileTextDiff GetFileTextDiff(this JsonNode node) => new(node.GetFile(), node.GetTextDiff());

    /// <summary>
    /// The "type" value selects the diff kind and its fields, mirroring ToJsonObject. An unknown
    /// type throws with that type as its message.
    /// </summary>
    public static ITextDiff GetTextDiff(this JsonNode node) {
        var type = node.GetDiffType();
        return type switch {
            "added" => new AddedTextDiff(node.GetSpan()),
            "changed" => new ChangedTextDiff(node.GetSpan(), node.GetRemovedText()),
            "removed" => new RemovedTextDiff(node.GetPosition(), node.GetRemovedText()),
            _ => throw new NotImplementedException(type),
        };
    }

    private static string GetDiffType(this JsonNode node) => node.GetNodeValue<string>("type");

    private static string GetFile(this JsonNode node) => node.GetNodeValue<string>("file");

    private static Span GetSpan(this JsonNode node) => new(node.GetNodeValue<int>("start"), node.GetNodeValue<int>("length"));

    private static int GetPosition(this JsonNode node) => node.GetNodeValue<int>("position");

    private static string GetRemovedText(this JsonNode node) => node.GetNodeValue<string>("removed_text");

    /// <summary>
    /// Stores paths relative to the solution with forward slashes, which is the form written to
    /// JSON.
    /// </summary>
    public static string GetSolutionFile(this ITrackingDiff diff, string solutionDirectory) => PathFunctions.GetForwardSlashPathRelativeTo(diff.File, solutionDirectory);

    /// <summary>
    /// Enforces that a file has either tracking diffs or file diffs, never both. One buffer's diffs
    /// share a file, so the first diff of each buffer stands for it. The first file found in both
    /// forms is named in the exception.
    /// </summary>
    public static void VerifyNoFileIsTrackedAndUntracked(this ReviewDiff review, string solutionDirectory) {
        if ( review.FileDiffs.IsEmpty || review.TrackingDiffs.IsEmpty )
            return;

        var trackedFiles = review.TrackingDiffs
            .GroupBy(diff => diff.GetTextBuffer())
            .Select(fileDiffs => fileDiffs.First().File)
            .ToFullPathSet();

        var confusingFile = review.FileDiffs.FirstOrDefault(fileDiff => trackedFiles.Contains(fileDiff.GetFullPath(solutionDirectory))).File;
        if ( confusingFile != null )
            throw new InvalidOperationException("The file " + confusingFile.Quoted() + " has both tracking diffs and file diffs.");
    }

    /// <summary>
    /// Called when a file opens: its file diffs become tracking diffs on the buffer's current
    /// snapshot and are removed from the file diffs. Returns the same review when the file has
    /// none.
    /// </summary>
    public static ReviewDiff TrackFile(this ReviewDiff review, ITextBuffer buffer, string solutionDirectory) {
        var file = buffer.FilePath;
        var textDiffs = review.FileDiffs.Where(diff => PathFunctions.PathEquals(diff.GetFullPath(solutionDirectory), file)).Select(diff => diff.Diff).ToImmutableList();
        if ( textDiffs.IsEmpty )
            return review;

        var snapshot = buffer.CurrentSnapshot;
        // A diff reaching past the current text, for example after the file shrank on disk, cannot
        // be placed. It is logged and dropped, and it is also removed from the file diffs, so it
        // leaves the review.
        var trackingDiffs = textDiffs.Where(diff => diff.FitsIn(snapshot.Length)).ToImmutableList();
        var droppedTrackingDiffs = textDiffs.Where(diff => !diff.FitsIn(snapshot.Length)).ToImmutableList();

        if ( !droppedTrackingDiffs.IsEmpty )
            LoggerFunctions.LogWarning($"Dropping diffs out of the text of the file. file={file.Quoted()}, diffs={droppedTrackingDiffs.Count}, textLength={snapshot.Length}");
        LoggerFunctions.Log($"Tracking the diffs of the opened file. file={file.Quoted()}, diffs={textDiffs.Count - droppedTrackingDiffs.Count}");

        return new ReviewDiff(
            review.TrackingDiffs.AddRange(trackingDiffs.Select(diff => diff.ToTrackingDiff(snapshot))),
            review.FileDiffs.RemoveAll(diff => PathFunctions.PathEquals(diff.GetFullPath(solutionDirectory), file))
        );
    }

    /// <summary>
    /// Called when a file closes: its tracking diffs become file diffs measured against the last
    /// saved snapshot. Returns the same review when the buffer has none.
    /// </summary>
    public static ReviewDiff UntrackFile(this ReviewDiff review, ITextBuffer buffer, string solutionDirectory) {
        var changes = review.TrackingDiffsByBuffer[buffer].ToImmutableList();
        if ( changes.IsEmpty )
            return review;

        LoggerFunctions.Log($"Untracking the diffs of the closed file. file={buffer.FilePath.Quoted()}, diffs={changes.Count}");
        return new ReviewDiff(
            review.TrackingDiffs.RemoveRange(changes),
            review.FileDiffs.AddRange(changes.Select(diff => diff.ToFileTextDiff(solutionDirectory)))
        );
    }

    /// <summary>
    /// At load time, starts tracking the reviewed files that already have an open buffer with at
    /// least one view. Each file is folded into the review produced for the previous one.
    /// </summary>
    public static ReviewDiff TrackOpenedFiles(this ReviewDiff review, string solutionDirectory) {
        ThreadHelper.ThrowIfNotOnUIThread();
        var reviewedFiles = review.FileDiffs.Select(diff => diff.GetFullPath(solutionDirectory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToImmutableList();

        return reviewedFiles.Aggregate(review, (result, file) => VisualStudio.TryGetOpenedTextBuffer(file, out var buffer) && buffer.GetOpenedViewCount() > 0 ? result.TrackFile(buffer, solutionDirectory) : result);
    }

    /// <summary>
    /// Removes one matching entry for each occurrence in diffs. For tracking [a, b, a] and removed
    /// [a, b], the counts are a:1 and b:1. The first a and b are dropped and the second a stays. In
    /// the predicate, the assignment lowers the remaining count and is never negative, so any entry
    /// with a count left is dropped.
    /// </summary>
    public static ReviewDiff RemoveTrackingDiffs(this ReviewDiff review, IEnumerable<ITrackingDiff> diffs) {
        var removed = diffs.ToImmutableList();
        var trackingDiffs = review.TrackingDiffs;
        if ( removed.Count <= 1 )
            trackingDiffs = trackingDiffs.RemoveRange(removed);
        else {
            var removals = removed.GroupBy(diff => diff).ToDictionary(group => group.Key, group => group.Count());
            trackingDiffs = trackingDiffs.Where(diff => !removals.TryGetValue(diff, out var count) || count == 0 || (removals[diff] = count - 1) < 0).ToImmutableList();
        }

        // When nothing was removed, the same instance comes back, so callers can detect no change
        // by reference.
        return trackingDiffs.Count == review.TrackingDiffs.Count ? review : new ReviewDiff(trackingDiffs, review.FileDiffs);
    }

    /// <summary>
    /// Removes both forms of diffs for the given files, comparing full paths ignoring case. A new
    /// review is always returned.
    /// </summary>
    public static ReviewDiff RemoveFiles(this ReviewDiff review, IEnumerable<string> files, string solutionDirectory) {
        var removed = files.ToFullPathSet();
        return new ReviewDiff(
            review.TrackingDiffs.RemoveAll(diff => removed.Contains(Path.GetFullPath(diff.File))),
            review.FileDiffs.RemoveAll(diff => removed.Contains(diff.GetFullPath(solutionDirectory)))
        );
    }

    /// <summary>
    /// Only file diffs are renamed, since tracking diffs follow their buffer. The new path is
    /// stored in the same relative forward-slash form as the rest.
    /// </summary>
    public static ReviewDiff RenameFile(this ReviewDiff review, string oldFile, string newFile, string solutionDirectory)
        => new(review.TrackingDiffs, review.FileDiffs.Select(diff => PathFunctions.PathEquals(diff.GetFullPath(solutionDirectory), oldFile) ? new FileTextDiff(PathFunctions.GetForwardSlashPathRelativeTo(newFile, solutionDirectory), diff.Diff) : diff).ToImmutableList());

    /// <summary>
    /// Normalizes paths to full paths in a case-insensitive set, so differently written paths to
    /// the same file match.
    /// </summary>
    private static ImmutableHashSet<string> ToFullPathSet(this IEnumerable<string> files)
        => files.Select(Path.GetFullPath).ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Added and changed spans track EdgeInclusive, so typing at either edge extends the diff. A
    /// removal point tracks Negative, so text inserted exactly at it lands after the point.
    /// </summary>
    public static ITrackingDiff ToTrackingDiff(this ITextDiff diff, ITextSnapshot snapshot) => diff switch {
        AddedTextDiff addedDiff => new AddedTrackingDiff(snapshot.CreateTrackingSpan(addedDiff.AddedTextSpan, SpanTrackingMode.EdgeInclusive)),
        RemovedTextDiff removedDiff => new RemovedTrackingDiff(snapshot.CreateTrackingPoint(removedDiff.RemovePosition, PointTrackingMode.Negative), removedDiff.RemovedText),
        ChangedTextDiff changedDiff => new ChangedTrackingDiff(snapshot.CreateTrackingSpan(changedDiff.NewTextSpan, SpanTrackingMode.EdgeInclusive), changedDiff.RemovedText),
        _ => throw new InvalidOperationException("Unknown text diff type: " + diff.GetType().Name),
    };

    /// <summary>
    /// Checks only that the diff ends within the text; the start is not checked.
    /// </summary>
    public static bool FitsIn(this ITextDiff diff, int textLength) => diff switch {
        AddedTextDiff addedDiff => addedDiff.AddedTextSpan.End <= textLength,
        ChangedTextDiff changedDiff => changedDiff.NewTextSpan.End <= textLength,
        RemovedTextDiff removedDiff => removedDiff.RemovePosition <= textLength,
        _ => throw new InvalidOperationException("Unknown text diff type: " + diff.GetType().Name),
    };

    /// <summary>
    /// A removal is treated as an empty span at its position, so it sorts and overlaps like other
    /// diffs.
    /// </summary>
    public static Span GetNewTextSpan(this ITextDiff diff) => diff switch {
        AddedTextDiff addedDiff => addedDiff.AddedTextSpan,
        ChangedTextDiff changedDiff => changedDiff.NewTextSpan,
        RemovedTextDiff removedDiff => new Span(removedDiff.RemovePosition, 0),
        _ => throw new InvalidOperationException("Unknown text diff type: " + diff.GetType().Name),
    };

    /// <summary>
    /// Additions have no old text, so undoing them deletes their span and inserts nothing.
    /// </summary>
    public static string GetRemovedText(this ITextDiff diff) => diff switch {
        ChangedTextDiff changedDiff => changedDiff.RemovedText,
        RemovedTextDiff removedDiff => removedDiff.RemovedText,
        _ => "",
    };

    /// <summary>
    /// Rebuilds the text from before the diffs. It first checks that no two diffs overlap and that
    /// none runs past the end, then applies the diffs from last to first so earlier offsets stay
    /// valid. For "abcXYZ" with an addition at 3..6 and a removal of "Q" at 1, the result is "abc"
    /// and then "aQbc".
    /// </summary>
    public static string UndoTextDiffs(this string text, IEnumerable<ITextDiff> diffs) {
        var orderedDiffs = diffs.OrderByDescending(diff => diff.GetNewTextSpan().Start).ThenByDescending(diff => diff.GetNewTextSpan().End).ToImmutableList();
        var previousDiffStart = text.Length;
        var previousDiffWasEmpty = false;
        foreach ( var diff in orderedDiffs ) {
            var textSpan = diff.GetNewTextSpan();
            // The first diff is checked against the text length, which catches out-of-range diffs.
            // Two empty diffs at the same position are rejected, because the order of their
            // reinserted texts would be ambiguous. At one start, the non-empty diff sorts first,
            // so an empty diff at that start is still allowed.
            if ( textSpan.End > previousDiffStart || previousDiffWasEmpty && textSpan.IsEmpty && textSpan.Start == previousDiffStart ) {
                throw new InvalidOperationException(
                    "The review contains overlapping, ambiguous, or out-of-range changes. Resolve the affected file's review before editing or undoing it; its text has not been changed."
                );
            }

            previousDiffStart = textSpan.Start;
            previousDiffWasEmpty = textSpan.IsEmpty;
        }

        // All validation runs before any change, so an exception leaves the caller's text
        // untouched.
        return orderedDiffs.Aggregate(new StringBuilder(text), (result, diff) => result.Remove(diff.GetNewTextSpan().Start, diff.GetNewTextSpan().Length).Insert(diff.GetNewTextSpan().Start, diff.GetRemovedText())).ToString();
    }

    /// <summary>
    /// Counts lines in the diff's new span of the given text, ignoring a trailing newline.
    /// </summary>
    public static int GetAddedLineCount(this ITextDiff diff, string text) => text.Substring(diff.GetNewTextSpan().Start, diff.GetNewTextSpan().Length).GetLineCountWithoutTrailingNewLine();

    /// <summary>
    /// Whitespace-only removed text counts as zero lines, matching the tracking-diff version.
    /// </summary>
    public static int GetRemovedLineCount(this ITextDiff diff) => diff.GetRemovedText() is var removedText && removedText.IsNotNullOrWhiteSpace() ? removedText.GetLineCountWithoutTrailingNewLine() : 0;

    /// <summary>
    /// Same test as for tracking diffs, but it sums raw span lengths without merging overlapping
    /// spans first.
    /// </summary>
    public static bool IsAddedFile(this IEnumerable<ITextDiff> fileDiffs, string text) {
        if ( !fileDiffs.All(diff => diff is AddedTextDiff) )
            return false;

        var addedFilesDiffCount = fileDiffs.Sum(diff => diff.GetNewTextSpan().Length);
        return addedFilesDiffCount == text.Length;
    }

    /// <summary>
    /// Accepts whole files by removing all their diffs from the shared review, without touching
    /// text.
    /// </summary>
    public static void KeepFiles(this IEnumerable<string> files) {
        using var performanceLog = PerformanceLogFunctions.Measure(nameof(KeepFiles));
        var keptFiles = files.ToImmutableList();
        LoggerFunctions.Log("Keeping files. files=" + keptFiles.Select(file => file.GetFileName().Quoted()).JoinBy(", "));
        ReviewDiff.RemoveInstanceFiles(keptFiles);
    }

    /// <summary>
    /// Reverts whole files. Open files are reverted through buffer edits and saved, closed files
    /// through rewriting the file on disk, and then every listed file leaves the review. The review
    /// is captured first, so the file diffs handled below are those that existed before UndoDiffs
    /// changed the instance.
    /// </summary>
    public static void UndoFiles(this IEnumerable<string> files) {
        ThreadHelper.ThrowIfNotOnUIThread();
        var undoneFiles = files.ToImmutableList();
        var review = ReviewDiff.Instance;
        var solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
        var undoneFileSet = undoneFiles.ToFullPathSet();

        var trackingDiffs = review.TrackingDiffs.Where(diff => undoneFileSet.Contains(Path.GetFullPath(diff.File))).ToImmutableList();
        if ( !trackingDiffs.IsEmpty )
            trackingDiffs.UndoDiffs();

        // Groups by full path so each closed file is read and rewritten once with all its diffs.
        foreach ( var reviewDiffs in review.FileDiffs.Where(diff => undoneFileSet.Contains(diff.GetFullPath(solutionDirectory))).GroupBy(diff => diff.GetFullPath(solutionDirectory), StringComparer.OrdinalIgnoreCase) )
            reviewDiffs.Key.UndoFileDiffs(reviewDiffs.Select(diff => diff.Diff));

        ReviewDiff.RemoveInstanceFiles(undoneFiles);
    }

    /// <summary>
    /// Reads the file and its encoding, ignores diffs that reach past the text, undoes the rest,
    /// and writes the result back with the same encoding. Overlapping diffs throw before the write.
    /// </summary>
    public static string UndoFileDiffs(this string file, IEnumerable<ITextDiff> diffs) {
        var text = file.ReadAllText(out var encoding);
        var textDiffs = diffs.Where(diff => diff.FitsIn(text.Length)).ToImmutableList();
        LoggerFunctions.Log($"Undoing the diffs of the closed file on disk. file={file.Quoted()}, diffs={textDiffs.Count}");
        return file.WriteAllText(text.UndoTextDiffs(textDiffs), encoding);
    }

    /// <summary>
    /// Loads the solution's saved review, then starts tracking files that are already open. Any
    /// load error is logged, and the review starts empty.
    /// </summary>
    public static void OpenSolutionReviewDiff() {
        ThreadHelper.ThrowIfNotOnUIThread();
        var solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
        try {
            var review = solutionDirectory.LoadReviewDiff();
            LoggerFunctions.Log($"Loaded the review diff of the solution. solutionDirectory={solutionDirectory.Quoted()}, diffs={review.FileDiffs.Count}");
            ReviewDiff.SetInstance(review.TrackOpenedFiles(solutionDirectory));
        } catch ( Exception exception ) {
            LoggerFunctions.LogError("Failed to load the review diff. file=" + solutionDirectory.GetReviewDiffFile().Quoted(), exception);
            ReviewDiff.SetInstance(ReviewDiff.Empty);
        }
    }

    /// <summary>
    /// Flush runs before the instance is cleared, so pending review changes are written while it
    /// still holds this solution's review.
    /// </summary>
    public static void CloseSolutionReviewDiff() {
        ReviewDiffAutoSave.Flush();
        ReviewDiff.SetInstance(ReviewDiff.Empty);
        ReviewDiffAutoSave.Cancel();
    }

    /// <summary>
    /// Returns 0 when no count was stored. Add and remove change the count by one without clamping,
    /// so an unmatched remove leaves a negative value.
    /// </summary>
    public static int GetOpenedViewCount(this ITextBuffer buffer) => buffer.Properties.TryGetProperty(OpenedViewCountKey, out int count) ? count : 0;

    public static int AddOpenedView(this ITextBuffer buffer) => buffer.SetOpenedViewCount(buffer.GetOpenedViewCount() + 1);

    public static int RemoveOpenedView(this ITextBuffer buffer) => buffer.SetOpenedViewCount(buffer.GetOpenedViewCount() - 1);

    private static int SetOpenedViewCount(this ITextBuffer buffer, int count) {
        buffer.Properties[OpenedViewCountKey] = count;
        return count;
    }

    /// <summary>
    /// Falls back to the current snapshot when no save has been recorded for the buffer.
    /// </summary>
    public static ITextSnapshot GetLastSavedSnapshot(this ITextBuffer buffer) => buffer.Properties.TryGetProperty(LastSavedSnapshotKey, out ITextSnapshot? snapshot) ? snapshot! : buffer.CurrentSnapshot;

    public static void SetLastSavedSnapshot(this ITextBuffer buffer, ITextSnapshot snapshot) => buffer.Properties[LastSavedSnapshotKey] = snapshot;
}
