// Stands in for Visual Studio's text buffer implementation (ITextBuffer and what hangs off it:
// snapshots, versions, edits, tracking spans and points, and the ITextDocument of a file), which
// only Visual Studio has. The members the project calls work in memory; the others throw
// NotSupportedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen.Stubs;

public sealed class TextBuffer : ITextBuffer
{
    public TextBuffer(string text, string? filePath = null)
    {
        CurrentSnapshot = new TextSnapshot(this, new TextVersion(this, 0, text.Length), text);
        if (filePath != null)
        {
            Properties.AddProperty(typeof(ITextDocument), new TextDocument(this, filePath));
        }
    }

    public PropertyCollection Properties { get; } = new();
    public ITextSnapshot CurrentSnapshot { get; private set; }

    /// <summary>
    /// Every call makes a new edit, even while another is open, where Visual Studio throws
    /// InvalidOperationException if an edit is already in progress.
    /// </summary>
    public ITextEdit CreateEdit() => new TextEdit(this);
    public ITextSnapshot Insert(int position, string text) => Edit(edit => edit.Insert(position, text));
    public ITextSnapshot Delete(Span deleteSpan) => Edit(edit => edit.Delete(deleteSpan));
    public ITextSnapshot Replace(Span replaceSpan, string replaceWith) => Edit(edit => edit.Replace(replaceSpan, replaceWith));

    private ITextSnapshot Edit(Func<ITextEdit, bool> change)
    {
        using var edit = CreateEdit();
        change(edit);
        return edit.Apply();
    }

    /// <summary>
    /// Changes are given in the coordinates of the current snapshot, in ascending order.
    /// </summary>
    internal ITextSnapshot Apply(IReadOnlyList<(int Position, int OldLength, string NewText)> changes)
    {
        var snapshot = (TextSnapshot)CurrentSnapshot;
        var text = new StringBuilder(snapshot.Text);
        foreach (var change in changes.Reverse())
        {
            text.Remove(change.Position, change.OldLength).Insert(change.Position, change.NewText);
        }

        var version = snapshot.TextVersion;
        version.Changes = changes.Select(change => (change.Position, change.OldLength, change.NewText.Length)).ToList();
        version.NextVersion = new TextVersion(this, version.VersionNumber + 1, text.Length);
        CurrentSnapshot = new TextSnapshot(this, version.NextVersion, text.ToString());
        return CurrentSnapshot;
    }

    public IContentType ContentType => throw new NotSupportedException();
    /// <summary>
    /// Stays false even while a TextEdit is open, where Visual Studio reports true until that edit
    /// is applied or canceled.
    /// </summary>
    public bool EditInProgress => false;
    public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add { } remove { } }
    /// <summary>
    /// Handlers are dropped, so an edit raises no event, where Visual Studio raises Changing,
    /// Changed and PostChanged for each applied edit.
    /// </summary>
    public event EventHandler<TextContentChangedEventArgs> Changed { add { } remove { } }
    public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority { add { } remove { } }
    public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority { add { } remove { } }
    public event EventHandler<TextContentChangingEventArgs> Changing { add { } remove { } }
    public event EventHandler PostChanged { add { } remove { } }
    public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged { add { } remove { } }
    public void ChangeContentType(IContentType newContentType, object editTag) => throw new NotSupportedException();
    /// <summary>
    /// Allows edits from any thread, where Visual Studio answers true only on the thread that owns
    /// the buffer.
    /// </summary>
    public bool CheckEditAccess() => true;
    public void TakeThreadOwnership() => throw new NotSupportedException();
    public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) => CreateEdit();
    public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() => throw new NotSupportedException();
    public bool IsReadOnly(int position) => false;
    public bool IsReadOnly(int position, bool isEdit) => false;
    public bool IsReadOnly(Span span) => false;
    public bool IsReadOnly(Span span, bool isEdit) => false;
    public NormalizedSpanCollection GetReadOnlyExtents(Span span) => throw new NotSupportedException();
}

public sealed class TextVersion(TextBuffer buffer, int versionNumber, int length) : ITextVersion
{
    internal TextVersion? NextVersion { get; set; }

    /// <summary>
    /// The changes that lead to the next version, in this version's coordinates.
    /// </summary>
    internal List<(int Position, int OldLength, int NewLength)> Changes { get; set; } = [];

    public ITextBuffer TextBuffer => buffer;
    public int VersionNumber => versionNumber;
    public int ReiteratedVersionNumber => versionNumber;
    public int Length => length;
    public ITextVersion Next => NextVersion!;

    /// <summary>
    /// Follows a position to a later version. A Negative position stays before text inserted at it
    /// and goes to the start of text replaced around it; a Positive one goes after.
    /// </summary>
    internal int Track(int position, PointTrackingMode mode, ITextVersion target)
    {
        for (var version = this; version != target && version.NextVersion != null; version = version.NextVersion)
        {
            var delta = 0;
            var mapped = (int?)null;
            foreach (var (start, oldLength, newLength) in version.Changes)
            {
                if (position < start)
                {
                    mapped = position + delta;
                    break;
                }

                if (position <= start + oldLength)
                {
                    mapped = (mode == PointTrackingMode.Negative ? start : start + newLength) + delta;
                    break;
                }

                delta += newLength - oldLength;
            }

            position = mapped ?? position + delta;
        }

        return position;
    }

    INormalizedTextChangeCollection ITextVersion.Changes => throw new NotSupportedException();
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => new TrackingSpan(this, span, trackingMode);
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => CreateTrackingSpan(span, trackingMode);
    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => CreateTrackingSpan(new Span(start, length), trackingMode);
    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => CreateTrackingSpan(new Span(start, length), trackingMode);
    public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) => throw new NotSupportedException();
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => new TrackingPoint(this, position, trackingMode);
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => CreateTrackingPoint(position, trackingMode);
}

public sealed class TextSnapshot(TextBuffer buffer, TextVersion version, string text) : ITextSnapshot
{
    internal string Text => text;
    internal TextVersion TextVersion => version;

    public ITextBuffer TextBuffer => buffer;
    public ITextVersion Version => version;
    public int Length => text.Length;
    public char this[int position] => text[position];
    public string GetText() => text;
    public string GetText(Span span) => text.Substring(span.Start, span.Length);
    public string GetText(int startIndex, int length) => text.Substring(startIndex, length);
    public char[] ToCharArray(int startIndex, int length) => text.ToCharArray(startIndex, length);
    public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => text.CopyTo(sourceIndex, destination, destinationIndex, count);
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => version.CreateTrackingPoint(position, trackingMode);
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => version.CreateTrackingPoint(position, trackingMode);
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => version.CreateTrackingSpan(span, trackingMode);
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => version.CreateTrackingSpan(span, trackingMode);
    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => version.CreateTrackingSpan(new Span(start, length), trackingMode);
    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => version.CreateTrackingSpan(new Span(start, length), trackingMode);

    /// <summary>
    /// Each line ends after its line break ("\r\n", "\n" or "\r"); the last one at the end of the text.
    /// </summary>
    private IReadOnlyList<(int Start, int End, int BreakLength)> LineBounds => field ??= GetLineBounds();

    private List<(int Start, int End, int BreakLength)> GetLineBounds()
    {
        var lines = new List<(int, int, int)>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is '\n' or '\r')
            {
                var breakLength = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                lines.Add((start, i, breakLength));
                i += breakLength - 1;
                start = i + 1;
            }
        }

        lines.Add((start, text.Length, 0));
        return lines;
    }

    public int LineCount => LineBounds.Count;
    public IEnumerable<ITextSnapshotLine> Lines => Enumerable.Range(0, LineCount).Select(GetLineFromLineNumber);
    public ITextSnapshotLine GetLineFromLineNumber(int lineNumber) => new TextSnapshotLine(this, lineNumber, LineBounds[lineNumber]);
    public ITextSnapshotLine GetLineFromPosition(int position) => GetLineFromLineNumber(GetLineNumberFromPosition(position));
    public int GetLineNumberFromPosition(int position) => LineBounds.TakeWhile(line => line.BreakLength > 0 && line.End + line.BreakLength <= position).Count();

    public Microsoft.VisualStudio.Utilities.IContentType ContentType => throw new NotSupportedException();
    public void Write(System.IO.TextWriter writer, Span span) => writer.Write(GetText(span));
    public void Write(System.IO.TextWriter writer) => writer.Write(text);
}

public sealed class TextSnapshotLine(TextSnapshot snapshot, int lineNumber, (int Start, int End, int BreakLength) bounds) : ITextSnapshotLine
{
    public ITextSnapshot Snapshot => snapshot;
    public int LineNumber => lineNumber;
    public SnapshotPoint Start => new(snapshot, bounds.Start);
    public SnapshotPoint End => new(snapshot, bounds.End);
    public SnapshotPoint EndIncludingLineBreak => new(snapshot, bounds.End + bounds.BreakLength);
    public SnapshotSpan Extent => new(Start, End);
    public SnapshotSpan ExtentIncludingLineBreak => new(Start, EndIncludingLineBreak);
    public int Length => bounds.End - bounds.Start;
    public int LengthIncludingLineBreak => Length + bounds.BreakLength;
    public int LineBreakLength => bounds.BreakLength;
    public string GetText() => Extent.GetText();
    public string GetTextIncludingLineBreak() => ExtentIncludingLineBreak.GetText();
    public string GetLineBreakText() => snapshot.GetText(bounds.End, bounds.BreakLength);
}

public sealed class TextEdit(TextBuffer buffer) : ITextEdit
{
    private readonly List<(int Position, int OldLength, string NewText)> _changes = [];

    public ITextSnapshot Snapshot { get; } = buffer.CurrentSnapshot;
    public bool Canceled { get; private set; }
    public bool HasEffectiveChanges => _changes.Count > 0;
    public bool HasFailedChanges => false;

    public bool Insert(int position, string text) => Replace(new Span(position, 0), text);
    public bool Insert(int position, char[] characterBuffer, int startIndex, int length) => Insert(position, new string(characterBuffer, startIndex, length));
    public bool Delete(Span deleteSpan) => Replace(deleteSpan, "");
    public bool Delete(int startPosition, int charsToDelete) => Delete(new Span(startPosition, charsToDelete));
    public bool Replace(int startPosition, int charsToReplace, string replaceWith) => Replace(new Span(startPosition, charsToReplace), replaceWith);

    /// <summary>
    /// Spans are in the coordinates of Snapshot; changes that overlap are refused.
    /// </summary>
    public bool Replace(Span replaceSpan, string replaceWith)
    {
        if (_changes.Any(change => replaceSpan.OverlapsWith(new Span(change.Position, change.OldLength))))
        {
            return false;
        }

        _changes.Add((replaceSpan.Start, replaceSpan.Length, replaceWith));
        return true;
    }

    /// <summary>
    /// Can be called more than once, and after Cancel, applying the changes each time, where Visual
    /// Studio throws InvalidOperationException once an edit has been applied or canceled.
    /// </summary>
    public ITextSnapshot Apply()
    {
        // Stable, so insertions at one position keep the order they were made in.
        return buffer.Apply(_changes.OrderBy(change => change.Position).ToList());
    }

    public void Cancel() => Canceled = true;

    /// <summary>
    /// Neither cancels nor closes the edit, where Visual Studio cancels an edit that is disposed
    /// without being applied.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class TrackingPoint(TextVersion version, int position, PointTrackingMode mode) : ITrackingPoint
{
    public ITextBuffer TextBuffer => version.TextBuffer;
    public PointTrackingMode TrackingMode => mode;
    public TrackingFidelityMode TrackingFidelity => TrackingFidelityMode.Forward;
    public int GetPosition(ITextSnapshot snapshot) => version.Track(position, mode, snapshot.Version);
    public SnapshotPoint GetPoint(ITextSnapshot snapshot) => new(snapshot, GetPosition(snapshot));
    public char GetCharacter(ITextSnapshot snapshot) => snapshot[GetPosition(snapshot)];
    public int GetPosition(ITextVersion targetVersion) => throw new NotSupportedException();
}

public sealed class TrackingSpan(TextVersion version, Span span, SpanTrackingMode mode) : ITrackingSpan
{
    public ITextBuffer TextBuffer => version.TextBuffer;
    public SpanTrackingMode TrackingMode => mode;
    public TrackingFidelityMode TrackingFidelity => TrackingFidelityMode.Forward;

    public SnapshotSpan GetSpan(ITextSnapshot snapshot)
    {
        var start = version.Track(span.Start, mode is SpanTrackingMode.EdgeInclusive or SpanTrackingMode.EdgeNegative ? PointTrackingMode.Negative : PointTrackingMode.Positive, snapshot.Version);
        var end = version.Track(span.End, mode is SpanTrackingMode.EdgeInclusive or SpanTrackingMode.EdgePositive ? PointTrackingMode.Positive : PointTrackingMode.Negative, snapshot.Version);
        return new SnapshotSpan(snapshot, Span.FromBounds(start, Math.Max(start, end)));
    }

    public string GetText(ITextSnapshot snapshot) => GetSpan(snapshot).GetText();
    public SnapshotPoint GetStartPoint(ITextSnapshot snapshot) => GetSpan(snapshot).Start;
    public SnapshotPoint GetEndPoint(ITextSnapshot snapshot) => GetSpan(snapshot).End;
    public Span GetSpan(ITextVersion targetVersion) => throw new NotSupportedException();
}

public sealed class TextDocument(TextBuffer buffer, string filePath) : ITextDocument
{
    public string FilePath => filePath;
    public ITextBuffer TextBuffer => buffer;
    /// <summary>
    /// Stays false after edits, where Visual Studio marks the document dirty once its buffer
    /// changes.
    /// </summary>
    public bool IsDirty => false;
    public bool IsReloading => false;
    public DateTime LastSavedTime => throw new NotSupportedException();
    public DateTime LastContentModifiedTime => throw new NotSupportedException();
    public Encoding Encoding { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public event EventHandler<TextDocumentFileActionEventArgs> FileActionOccurred { add { } remove { } }
    public event EventHandler DirtyStateChanged { add { } remove { } }
    public event EventHandler<EncodingChangedEventArgs> EncodingChanged { add { } remove { } }
    public void Rename(string newFilePath) => throw new NotSupportedException();
    public ReloadResult Reload() => throw new NotSupportedException();
    public ReloadResult Reload(EditOptions options) => throw new NotSupportedException();
    public bool IsReloadable() => false;
    public void Save() => throw new NotSupportedException();
    public void SaveAs(string filePath, bool overwrite) => throw new NotSupportedException();
    public void SaveAs(string filePath, bool overwrite, bool createFolder) => throw new NotSupportedException();
    public void SaveAs(string filePath, bool overwrite, Microsoft.VisualStudio.Utilities.IContentType newContentType) => throw new NotSupportedException();
    public void SaveAs(string filePath, bool overwrite, bool createFolder, Microsoft.VisualStudio.Utilities.IContentType newContentType) => throw new NotSupportedException();
    public void SaveCopy(string filePath, bool overwrite) => throw new NotSupportedException();
    public void SaveCopy(string filePath, bool overwrite, bool createFolder) => throw new NotSupportedException();
    public void SetEncoderFallback(EncoderFallback fallback) => throw new NotSupportedException();
    public void UpdateDirtyState(bool isDirty, DateTime lastContentModifiedTime) => throw new NotSupportedException();
    public void Dispose()
    {
    }
}
