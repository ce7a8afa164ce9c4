/*
 * Tests the agent tool-call path, where a request arrives as a four-byte length prefix followed by
 * UTF-8 JSON and is read into a typed argument record. The record's path is resolved against the
 * solution directory, and its edits or whole-file content are turned into the file's new text. For
 * a file that is not open, ApplyClosedFileChange writes the new text to disk and keeps a
 * ReviewDiff of diffs from the file's original text, returning the updated review and a count of
 * changes. For an open buffer, TrackFile and ApplyWithTrackingDiffs keep tracking diffs instead,
 * and a closed-file change is refused while such diffs exist.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorbeFen.Stubs;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace DorbeFen.Tests.Agentic;

public class AgenticPipeTests
{
    /// <summary>
    /// The diffs of the differencing stand-in, as Visual Studio's provider gives them.
    /// </summary>
    private sealed class DiffProvider : ITextDiffProvider
    {
        /// <summary>
        /// Builds the hierarchical difference collection for the two texts and flattens it into the
        /// list of diffs that ApplyClosedFileChange consumes.
        /// </summary>
        public ImmutableList<ITextDiff> GetDiffs(string oldText, string newText) =>
            new TextDifferencingService().GetHierarchicalDifferenceCollection(oldText, newText).GetTextDiffs(oldText);
    }

    /// <summary>
    /// Frames json the way the pipe does and reads it back through ReadWithLengthPrefixAsync, then
    /// unwraps the PipeToolCallRequest. The prefix is body.Length and not json.Length, because a
    /// path such as "src/ä.cs" takes more UTF-8 bytes than characters.
    /// </summary>
    private static async Task<IToolCallRequest> ReadRequestAsync(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var stream = new MemoryStream();
        // BitConverter writes the length in the machine's byte order, which is the order the read
        // side is expected to use.
        stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
        stream.Write(body, 0, body.Length);
        // Without rewinding, the read would start at the end of the stream and find no prefix.
        stream.Position = 0;
        return (await stream.ReadWithLengthPrefixAsync(CancellationToken.None)).ToUtf8String().DeserializeJson<PipeToolCallRequest>()!.ToolCallRequest;
    }

    [Fact]
    public async Task A_length_prefixed_request_is_read_as_its_tool_call()
    {
        // The "name" field chooses the argument record type. The non-ASCII path checks that the
        // byte-length prefix and the UTF-8 decoding agree.
        Assert.Equal(new ReadFileArguments("src/ä.cs", 10, 20), await ReadRequestAsync("""{"name":"read_file","arguments":{"path":"src/ä.cs","offset":10,"limit":20}}"""));
        Assert.Equal(new WriteFileArguments("a.cs", "x\n"), await ReadRequestAsync("""{"name":"write_file","arguments":{"path":"a.cs","content":"x\n"}}"""));
        // The edit request is checked by type and its edits compared element by element, rather
        // than comparing the whole record.
        var edit = Assert.IsType<EditFileArguments>(await ReadRequestAsync("""{"name":"edit_file","arguments":{"path":"a.cs","edits":[{"oldText":"x","newText":"y"}]}}"""));
        Assert.Equal([new FileEdit("x", "y")], edit.Edits);
        Assert.Equal(new RemoveFileArguments("a.cs"), await ReadRequestAsync("""{"name":"remove_file","arguments":{"path":"a.cs"}}"""));
        Assert.Equal(new RenameFileArguments("a.cs", "b.cs"), await ReadRequestAsync("""{"name":"rename_file","arguments":{"path":"a.cs","newName":"b.cs"}}"""));
        // An unknown tool name makes the read throw instead of returning a request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReadRequestAsync("""{"name":"format_disk","arguments":{}}"""));
    }

    [Fact]
    public void Paths_resolve_against_the_solution_directory_unless_absolute()
    {
        var solution = Path.Combine(Path.GetTempPath(), "solution");
        var absolute = Path.Combine(Path.GetTempPath(), "elsewhere", "b.cs");

        // A relative path is joined to the solution directory, and the forward slash in "src/a.cs"
        // becomes a platform separator. An offset of 2 gives OffsetIndex 1, so offsets count from
        // one.
        Assert.Equal(Path.Combine(solution, "src", "a.cs"), ((ReadFileArguments)new ReadFileArguments("src/a.cs", 2, null).ResolveFilePath(solution)).FullPath);
        // A rooted path comes back unchanged, even though it lies outside the solution.
        Assert.Equal(absolute, ((RemoveFileArguments)new RemoveFileArguments(absolute).ResolveFilePath(solution)).FullPath);
        Assert.Equal(1, new ReadFileArguments("a.cs", 2, null).OffsetIndex);
    }

    [Fact]
    public void The_pipe_name_ignores_case_and_a_trailing_separator()
    {
        // Directories that differ only in case or a trailing backslash must give the same pipe
        // name, and a different directory must give a different one.
        var name = NamedPipes.GetPipeNameFromDirectory(@"C:\Src\App");

        Assert.Equal(name, NamedPipes.GetPipeNameFromDirectory(@"c:\src\app\"));
        Assert.NotEqual(name, NamedPipes.GetPipeNameFromDirectory(@"C:\Src\App2"));
        Assert.StartsWith("CalsaLia.", name);
    }

    [Fact]
    public void Edits_match_whatever_the_whitespace_and_keep_the_files_line_breaks()
    {
        // The file uses CRLF line breaks, while the edit uses LF and different spacing.
        var text = "class A\r\n{\r\n    int x = 1;\r\n    int y = 2;\r\n}\r\n";

        // The old text has a double space and a two-space indent, yet it matches "int x = 1;\r\n
        // int y = 2;" because runs of whitespace are compared loosely. In the result the first
        // line keeps the file's indent, the second takes newText's lack of one, and "\n" becomes
        // "\r\n".
        var edited = new[] { new FileEdit("int  x = 1;\n  int y = 2;", "int x = 3;\nint y = 4;") }.ApplyToText(text);

        Assert.Equal("class A\r\n{\r\n    int x = 3;\r\nint y = 4;\r\n}\r\n", edited);
        // Both edits match the original "ac": "a" becomes "ab", and "c" is deleted because its
        // newText is null.
        Assert.Equal("ab", new[] { new FileEdit("a", "ab"), new FileEdit("c", null) }.ApplyToText("ac"));
    }

    [Fact]
    public void Edits_that_are_missing_ambiguous_blank_or_overlapping_are_refused()
    {
        // "z" is not in the text.
        Assert.Throws<InvalidOperationException>(() => new[] { new FileEdit("z", "y") }.ApplyToText("abc"));
        // "a" occurs twice, so the match is ambiguous.
        Assert.Throws<InvalidOperationException>(() => new[] { new FileEdit("a", "y") }.ApplyToText("a a"));
        // The old text is only whitespace.
        Assert.Throws<InvalidOperationException>(() => new[] { new FileEdit(" \n", "y") }.ApplyToText("a \nb"));
        // "abc" and "cd" both match, but they share the "c".
        Assert.Throws<InvalidOperationException>(() => new[] { new FileEdit("abc", "x"), new FileEdit("cd", "y") }.ApplyToText("abcd"));
    }

    [Fact]
    public void A_written_file_takes_the_line_breaks_of_the_existing_text()
    {
        // The existing text ends in CRLF, so each LF in the written content becomes CRLF.
        Assert.Equal("a\r\nb\r\n", new WriteFileArguments("a.cs", "a\nb\n").GetChangedText("x\r\n"));
    }

    [Fact]
    public void A_change_to_a_closed_file_is_written_and_kept_as_diffs_from_its_original_text()
    {
        // A unique directory per run keeps the test's files apart from other runs.
        var solution = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var file = Path.Combine(solution, "src", "New.cs");

        // Writing a file that does not exist creates it under src and counts one change. Its diff
        // is a single added span from 0 to 2 covering "a\n", with a path relative to the solution
        // that uses a forward slash.
        var (review, count) = ReviewDiff.Empty.ApplyClosedFileChange(new WriteFileArguments(file, "a\n"), solution, new DiffProvider());
        Assert.Equal(1, count);
        Assert.Equal([new FileTextDiff("src/New.cs", new AddedTextDiff(new Span(0, 2)))], review.FileDiffs);

        (review, count) = review.ApplyClosedFileChange(new EditFileArguments(file, [new FileEdit("a", "a\nb")]), solution, new DiffProvider());
        Assert.Equal("a\nb\n", File.ReadAllText(file));
        Assert.Equal([new FileTextDiff("src/New.cs", new AddedTextDiff(new Span(0, 4)))], review.FileDiffs);

        // Writing the text the file already holds returns the same review and a count of zero.
        Assert.Equal((review, 0), review.ApplyClosedFileChange(new WriteFileArguments(file, "a\nb\n"), solution, new DiffProvider()));
    }

    [Fact]
    public void A_closed_file_change_is_refused_while_the_file_has_tracking_diffs()
    {
        var solution = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var file = Path.Combine(solution, "a.cs");
        File.WriteAllText(file, "a\n");
        var buffer = new TextBuffer("a\n", file);
        // Once the open buffer has tracking diffs, a closed-file write to the same path throws and
        // leaves the file on disk as it was.
        var review = ReviewDiff.Empty.ApplyWithTrackingDiffs(buffer, "b\n", new TextDifferencingService());

        Assert.Throws<InvalidOperationException>(() => review.ApplyClosedFileChange(new WriteFileArguments(file, "c\n"), solution, new DiffProvider()));
        Assert.Equal("a\n", File.ReadAllText(file));
    }

    [Fact]
    public void An_edit_of_an_open_buffer_becomes_tracking_diffs_from_its_saved_review()
    {
        var solution = Path.Combine(Path.GetTempPath(), "solution");
        var buffer = new TextBuffer("a\nB\n", Path.Combine(solution, "a.cs"));
        // The saved review records that span 2 to 4, "B\n" in the buffer, was "b\n" in the saved
        // file, so the saved text was "a\nb\n".
        var review = new ReviewDiff([], [new FileTextDiff("a.cs", new ChangedTextDiff(new Span(2, 2), "b\n"))]);
        var request = new EditFileArguments(buffer.FilePath, [new FileEdit("a", "A")]);

        // GetChangedText only computes the text. The buffer is changed by ApplyWithTrackingDiffs.
        var text = request.GetChangedText(buffer.CurrentText);
        // TrackFile must run first to move the saved diff onto the buffer as tracking diffs. The
        // edit of "a" then merges with that diff into one change covering "A\nB\n", whose removed
        // text is the saved "a\nb\n".
        review = review.TrackFile(buffer, solution).ApplyWithTrackingDiffs(buffer, text, new TextDifferencingService());

        Assert.Equal("A\nB\n", buffer.CurrentText);
        Assert.Equal(["A\nB\n from a\nb\n"], review.TrackingDiffs.Select(diff => (ChangedTextDiff)diff.GetTextDiff(buffer.CurrentSnapshot))
            .Select(diff => buffer.CurrentSnapshot.GetText(diff.NewTextSpan) + " from " + diff.RemovedText));
    }
}
