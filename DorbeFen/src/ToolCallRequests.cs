using System.Text.Json;
using Microsoft.VisualStudio.Text;

namespace DorbeFen;

/// <summary>
/// One tool call of an agent, as it arrives through the agentic pipe.
/// </summary>
public interface IToolCallRequest
{
}

/// <summary>
/// The message of one pipe connection: the tool's name and its arguments, e.g.
/// {"name":"edit_file","arguments":{"path":"a.cs","edits":[{"oldText":"x","newText":"y"}]}}.
/// </summary>
public record PipeToolCallRequest(string Name, JsonElement Arguments)
{
    public IToolCallRequest ToolCallRequest => Name switch
    {
        "read_file" => Arguments.Deserialize<ReadFileArguments>(Json.Options)!,
        "write_file" => Arguments.Deserialize<WriteFileArguments>(Json.Options)!,
        "edit_file" => Arguments.Deserialize<EditFileArguments>(Json.Options)!,
        "remove_file" => Arguments.Deserialize<RemoveFileArguments>(Json.Options)!,
        "rename_file" => Arguments.Deserialize<RenameFileArguments>(Json.Options)!,
        _ => throw new InvalidOperationException("Unknown tool: " + Name.Quoted()),
    };
}

/// <param name="Path">Relative to the solution directory, or absolute.</param>
/// <param name="Offset">The 1-based number of the first line to read.</param>
/// <param name="Limit">The most lines to read.</param>
public record ReadFileArguments(string Path, int? Offset, int? Limit) : IToolCallRequest
{
    public string FullPath => System.IO.Path.GetFullPath(Path);

    /// <summary>
    /// The number of lines skipped before the first line read.
    /// </summary>
    public int OffsetIndex => Math.Max(0, (Offset ?? 1) - 1);
}

public record WriteFileArguments(string Path, string Content) : IFileChangeRequest
{
    public string FullPath => System.IO.Path.GetFullPath(Path);
}

public record EditFileArguments(string Path, ImmutableList<FileEdit> Edits) : IFileChangeRequest
{
    public string FullPath => System.IO.Path.GetFullPath(Path);
}

public record RemoveFileArguments(string Path) : IToolCallRequest
{
    public string FullPath => System.IO.Path.GetFullPath(Path);
}

/// <param name="NewName">The new file name, in the same folder.</param>
public record RenameFileArguments(string Path, string NewName) : IToolCallRequest
{
    public string FullPath => System.IO.Path.GetFullPath(Path);
}

/// <summary>
/// Replaces the one place in the file that matches OldText, whitespace aside, with NewText.
/// </summary>
public record FileEdit(string OldText, string? NewText);

/// <summary>
/// A resolved edit: the text from Start, Length characters long, is replaced by NewText.
/// </summary>
public record TextReplacement(int Start, int Length, string NewText)
{
    public Span Span => new(Start, Length);
}
