/*
 * Tests ReviewDiff, which holds agent edits in two forms. TrackingDiffs are tied to a live text
 * buffer and move with later edits. FileDiffs store a path relative to the solution directory and
 * fixed spans. Agent changes enter through ApplyWithTrackingDiffs. TrackFile and UntrackFile move
 * a file's diffs between the two forms. Only FileDiffs are saved to and loaded from disk under a
 * solution directory.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using DorbeFen.Stubs;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace DorbeFen.Tests.Review;

public class ReviewDiffTests
{
    /// <summary>
    /// The directory is never created here; it is only the root that absolute paths are made
    /// relative to, which turns File into "src/a.cs".
    /// </summary>
    private static readonly string SolutionDirectory = Path.Combine(Path.GetTempPath(), "DorbeFenReview");
    /// <summary>
    /// This field hides System.IO.File inside the class, which is why the save test spells out
    /// System.IO.File.
    /// </summary>
    private static readonly string File = Path.Combine(SolutionDirectory, "src", "a.cs");

    /// <summary>
    /// Starts from the empty review so every diff comes from this one change, and returns the
    /// buffer as well because the diffs can only be read back against its snapshots.
    /// </summary>
    private static (TextBuffer Buffer, ReviewDiff Review) ApplyAgentChange(string text, string newText)
    {
        var buffer = new TextBuffer(text, File);
        return (buffer, ReviewDiff.Empty.ApplyWithTrackingDiffs(buffer, newText, new TextDifferencingService()));
    }

    /// <summary>
    /// Renders each tracking diff against the buffer's current snapshot, so the printed spans show
    /// where the diffs sit after any later edits; an unknown diff kind renders as an empty string.
    /// </summary>
    private static string[] Texts(ReviewDiff review, ITextBuffer buffer) =>
        review.TrackingDiffs.Select(diff => diff.GetTextDiff(buffer.CurrentSnapshot) switch
        {
            ChangedTextDiff changed => $"changed {buffer.CurrentSnapshot.GetText(changed.NewTextSpan)} from {changed.RemovedText}",
            AddedTextDiff added => $"added {buffer.CurrentSnapshot.GetText(added.AddedTextSpan)}",
            RemovedTextDiff removed => $"removed {removed.RemovedText} at {removed.RemovePosition}",
            _ => "",
        }).ToArray();

    [Fact]
    public void An_agent_change_becomes_tracking_diffs_that_follow_later_edits()
    {
        // Line b becomes B and line d is added, so two line-sized diffs are expected.
        var (buffer, review) = ApplyAgentChange("a\nb\nc\n", "a\nB\nc\nd\n");

        Assert.Equal("a\nB\nc\nd\n", buffer.CurrentSnapshot.GetText());
        // The two inserted characters come before every diff, so both tracked spans shift by two
        // and must still cover "B\n" and "d\n".
        buffer.Insert(0, "x\n");
        Assert.Equal(["changed B\n from b\n", "added d\n"], Texts(review, buffer));
    }

    [Fact]
    public void A_second_agent_change_is_measured_from_the_text_before_the_first()
    {
        var (buffer, review) = ApplyAgentChange("a\nb\n", "a\nB\n");

        // The buffer already reads "a\nB\n" here, yet the result is measured from the original
        // "b\n" and not from the intermediate "B\n".
        review = review.ApplyWithTrackingDiffs(buffer, "a\nBB\n", new TextDifferencingService());

        Assert.Equal(["changed BB\n from b\n"], Texts(review, buffer));
    }

    [Fact]
    public void Undoing_the_diffs_restores_the_original_text_and_keeps_the_users_edit()
    {
        var (buffer, review) = ApplyAgentChange("a\nb\nc\n", "a\nB\nd\n");
        // This user edit comes after the agent change, so undoing the diffs must leave it in
        // place.
        buffer.Insert(0, "mine\n");

        // All undos go into one edit and are applied together, so the expected text is the
        // original lines below the user's "mine\n".
        using (var edit = buffer.CreateEdit())
        {
            foreach (var diff in review.TrackingDiffs)
            {
                diff.Undo(edit);
            }

            edit.Apply();
        }

        Assert.Equal("mine\na\nb\nc\n", buffer.CurrentSnapshot.GetText());
    }

    [Fact]
    public void Tracking_a_file_turns_its_file_diffs_into_tracking_diffs_and_untracking_turns_them_back()
    {
        var buffer = new TextBuffer("a\nB\n", File);
        // Span (2, 2) covers "B\n" in the buffer, and "b\n" is the text it replaced.
        var review = new ReviewDiff([], [new FileTextDiff("src/a.cs", new ChangedTextDiff(new Span(2, 2), "b\n"))]);

        var tracked = review.TrackFile(buffer, SolutionDirectory);
        Assert.Empty(tracked.FileDiffs);
        buffer.Insert(0, "x\n");
        // Untracking reads the tracked span at its current place, so the inserted "x\n" moves it
        // from 2 to 4.
        var untracked = tracked.UntrackFile(buffer, SolutionDirectory);

        Assert.Empty(untracked.TrackingDiffs);
        Assert.Equal([new FileTextDiff("src/a.cs", new ChangedTextDiff(new Span(4, 2), "b\n"))], untracked.FileDiffs);
    }

    [Fact]
    public void Undoing_text_diffs_restores_the_text_and_refuses_overlapping_or_ambiguous_diffs()
    {
        // Span (2, 2) covers "XY", and putting back "cd" there gives "abcdef".
        Assert.Equal("abcdef", "abXYef".UndoTextDiffs([new ChangedTextDiff(new Span(2, 2), "cd")]));
        // All positions refer to the given text "aXbef". Reinserting "cd" at 3, before "e", and
        // dropping the added "X" at 1 gives "abcdef".
        Assert.Equal("abcdef", "aXbef".UndoTextDiffs([new AddedTextDiff(new Span(1, 1)), new RemovedTextDiff(3, "cd")]));
        // The added span runs from 1 to 4 and overlaps the changed span from 2 to 4, so the call
        // throws.
        Assert.Throws<InvalidOperationException>(() => "abcdef".UndoTextDiffs([new AddedTextDiff(new Span(1, 3)), new ChangedTextDiff(new Span(2, 2), "x")]));
        // Two removals at the same position have no defined order, so the call throws.
        Assert.Throws<InvalidOperationException>(() => "abcdef".UndoTextDiffs([new RemovedTextDiff(2, "x"), new RemovedTextDiff(2, "y")]));
    }

    [Fact]
    public void A_diff_fits_a_text_that_reaches_its_end()
    {
        // A span from 3 to 5 fits a text of length 5 because its end may equal the length. The
        // same span does not fit length 4. A removal at position 5 fits length 5 as an insertion
        // at the end.
        Assert.True(new AddedTextDiff(new Span(3, 2)).FitsIn(5));
        Assert.False(new ChangedTextDiff(new Span(3, 2), "x").FitsIn(4));
        Assert.True(new RemovedTextDiff(5, "x").FitsIn(5));
    }

    [Fact]
    public void Removing_tracking_diffs_removes_one_entry_for_each_one_listed()
    {
        var snapshot = new TextBuffer("abcdef", File).CurrentSnapshot;
        ITrackingDiff a = new AddedTrackingDiff(snapshot.CreateTrackingSpan(new Span(0, 1), SpanTrackingMode.EdgeInclusive));
        ITrackingDiff b = new AddedTrackingDiff(snapshot.CreateTrackingSpan(new Span(2, 1), SpanTrackingMode.EdgeInclusive));
        // The list holds a twice, to show that duplicates are counted.
        var review = new ReviewDiff([a, a, b], []);

        // Only one a is taken for the single a listed, leaving one behind.
        Assert.Equal([a], review.RemoveTrackingDiffs([a, b]).TrackingDiffs);
        // When nothing listed is present, the same instance comes back and no copy is made.
        Assert.Same(review, review.RemoveTrackingDiffs([new AddedTrackingDiff(snapshot.CreateTrackingSpan(new Span(4, 1), SpanTrackingMode.EdgeInclusive))]));
    }

    [Fact]
    public void Renaming_and_removing_files_changes_their_diffs()
    {
        var (buffer, review) = ApplyAgentChange("a\n", "b\n");
        review = new ReviewDiff(review.TrackingDiffs, [new FileTextDiff("src/c.cs", new AddedTextDiff(new Span(0, 1)))]);

        // Both paths are absolute; the stored path becomes relative to the solution directory,
        // which moves "src/c.cs" to "d.cs".
        var renamed = review.RenameFile(Path.Combine(SolutionDirectory, "src", "c.cs"), Path.Combine(SolutionDirectory, "d.cs"), SolutionDirectory);
        // Removing a file drops both its tracking diffs and its file diffs.
        var removed = renamed.RemoveFiles([File, Path.Combine(SolutionDirectory, "d.cs")], SolutionDirectory);

        Assert.Equal(["d.cs"], renamed.FileDiffs.Select(diff => diff.File));
        Assert.Empty(removed.TrackingDiffs);
        Assert.Empty(removed.FileDiffs);
    }

    [Fact]
    public void A_saved_review_loads_back_and_an_empty_one_deletes_its_file()
    {
        // A fresh directory keeps the saved review file from colliding with other runs.
        var solution = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // The texts include quotes, a non-ASCII letter and a CRLF, so the round trip must keep
        // them exactly.
        ImmutableList<FileTextDiff> diffs =
        [
            new("src/a.cs", new AddedTextDiff(new Span(0, 3))),
            new("src/a.cs", new ChangedTextDiff(new Span(5, 2), "\"<ü>\"\r\n")),
            new("b.cs", new RemovedTextDiff(7, "gone")),
        ];

        diffs.SaveReviewDiff(solution);
        Assert.Equal(diffs, solution.LoadReviewDiff().FileDiffs);

        // Saving an empty list deletes the file, and loading with no file yields an empty review.
        ImmutableList<FileTextDiff>.Empty.SaveReviewDiff(solution);
        Assert.False(System.IO.File.Exists(solution.GetReviewDiffFile()));
        Assert.Empty(solution.LoadReviewDiff().FileDiffs);
    }

    [Fact]
    public void The_next_review_file_after_the_last_one_is_the_first()
    {
        var review = new ReviewDiff([], [new("a.cs", new AddedTextDiff(new Span(0, 1))), new("b.cs", new AddedTextDiff(new Span(0, 1)))]);

        // b.cs is the last file in flat order, so Next wraps around to the first file and returns
        // it as an absolute path.
        Assert.True(review.TryGetReviewFile(Path.Combine(SolutionDirectory, "b.cs"), SolutionDirectory, ReviewPopup.ReviewViewMode.Flat, ReviewDiffDirection.Next, out var next));
        Assert.Equal(Path.Combine(SolutionDirectory, "a.cs"), next);
    }
}
