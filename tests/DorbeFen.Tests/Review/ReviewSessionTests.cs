/*
 * Tests ReviewSession, which holds the list of reviewed files and the active file. It passes the
 * full paths of kept or undone files to the callbacks given to its constructor, and raises Changed
 * only when an update differs from the current list. Also tests ReviewPopupViewModel, which
 * arranges the session's files as tree or flat rows and applies a search filter.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DorbeFen.ReviewPopup;
using Xunit;

namespace DorbeFen.Tests.Review;

public class ReviewSessionTests
{
    /// <summary>
    /// Each entry's full path is "/solution/" plus the relative path, which is what the callbacks
    /// should receive.
    /// </summary>
    private static ReviewedFile File(string path) => new("/solution/" + path, path, ReviewedFileStatus.Modified, 1, 0);

    private static readonly ImmutableList<ReviewedFile> Files = [File("a.cs"), File("d/b.cs"), File("d/c.cs")];

    [Fact]
    public void Keeping_and_undoing_files_hands_on_their_paths_and_moves_the_active_file_to_the_next_row()
    {
        var kept = new List<string>();
        var undone = new List<string>();
        // The last two callbacks receive the full paths of kept and undone files. The first
        // callback is ignored here.
        var session = new ReviewSession(Files, Files[1], _ => { }, kept.AddRange, undone.AddRange);

        // Keeping the active file b.cs removes it, and the next row, c.cs, becomes active.
        session.Keep([Files[1]]);
        session.Undo([Files[0]]);

        Assert.Equal(["/solution/d/b.cs"], kept);
        Assert.Equal(["/solution/a.cs"], undone);
        Assert.Equal([Files[2]], session.Files);
        Assert.Equal(Files[2], session.ActiveFile);
    }

    [Fact]
    public void Updating_with_the_same_files_raises_no_change()
    {
        var session = new ReviewSession(Files, Files[0], _ => { }, _ => { }, _ => { });
        var changes = 0;
        session.Changed += () => changes++;

        // Copies made with `with { }` are equal by value, so an update with the same files raises
        // nothing.
        session.UpdateFiles(Files.Select(file => file with { }).ToImmutableList(), "/solution/a.cs");
        Assert.Equal(0, changes);

        session.UpdateFiles([Files[0]], "/solution/a.cs");
        Assert.Equal(1, changes);
    }

    [Fact]
    public void The_view_model_lists_files_as_a_tree_or_a_list_and_filters_them_by_the_search()
    {
        var model = new ReviewPopupViewModel(new ReviewSession(Files, null, _ => { }, _ => { }, _ => { }), ReviewViewMode.Tree);

        // In tree mode the folder "d" and its files come before the root file a.cs.
        Assert.Equal(["d", "b.cs", "c.cs", "a.cs"], model.Rows.Select(row => row.DisplayName));
        model.IsFlatMode = true;
        Assert.Equal(["a.cs", "b.cs", "c.cs"], model.Rows.Select(row => row.DisplayName));

        // "bc" is not a contiguous substring of "b.cs", so the filter is not a plain substring
        // match. It keeps one of the three files, hence "1 of 3".
        model.SearchText = "bc";
        Assert.Equal(["b.cs"], model.Rows.Select(row => row.DisplayName));
        Assert.Equal("1 of 3", model.FileCountText);
    }
}
