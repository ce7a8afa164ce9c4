// Stands in for Visual Studio's editor view (ITextView), its caret (ITextCaret) and the word
// navigator of a language (ITextStructureNavigator), which only Visual Studio has. The members the
// editor commands call work on a stubs TextBuffer; the others throw NotSupportedException.
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen.Stubs;

public sealed class TextView : ITextView
{
    public TextView(TextBuffer buffer, int caretPosition)
    {
        TextBuffer = buffer;
        Caret = new TextCaret(this, caretPosition);
    }

    public ITextBuffer TextBuffer { get; }
    public ITextSnapshot TextSnapshot => TextBuffer.CurrentSnapshot;
    public ITextCaret Caret { get; }
    public PropertyCollection Properties { get; } = new();

    public ITextSnapshot VisualSnapshot => throw new NotSupportedException();
    public ITextViewLineCollection TextViewLines => throw new NotSupportedException();
    public ITextSelection Selection => throw new NotSupportedException();
    public IViewScroller ViewScroller => throw new NotSupportedException();
    public ITextViewModel TextViewModel => throw new NotSupportedException();
    public ITextDataModel TextDataModel => new DataModel(TextBuffer);
    public IBufferGraph BufferGraph => throw new NotSupportedException();
    public ITextViewRoleSet Roles => throw new NotSupportedException();
    public IEditorOptions Options => throw new NotSupportedException();
    public bool InLayout => false;
    public bool IsClosed => false;
    public bool IsMouseOverViewOrAdornments => false;
    /// <summary>
    /// Always true, where Visual Studio reports whether the view or its adornments have focus.
    /// </summary>
    public bool HasAggregateFocus => true;
    public double MaxTextRightCoordinate => throw new NotSupportedException();
    public double ViewportLeft { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public double ViewportTop => throw new NotSupportedException();
    public double ViewportRight => throw new NotSupportedException();
    public double ViewportBottom => throw new NotSupportedException();
    public double ViewportWidth => throw new NotSupportedException();
    public double ViewportHeight => throw new NotSupportedException();
    public double LineHeight => throw new NotSupportedException();
    public ITrackingSpan ProvisionalTextHighlight { get; set; }
    public event EventHandler<TextViewLayoutChangedEventArgs> LayoutChanged { add { } remove { } }
    public event EventHandler ViewportLeftChanged { add { } remove { } }
    public event EventHandler ViewportHeightChanged { add { } remove { } }
    public event EventHandler ViewportWidthChanged { add { } remove { } }
    public event EventHandler<MouseHoverEventArgs> MouseHover { add { } remove { } }
    public event EventHandler Closed { add { } remove { } }
    public event EventHandler LostAggregateFocus { add { } remove { } }
    public event EventHandler GotAggregateFocus { add { } remove { } }
    public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo) => throw new NotSupportedException();
    public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo, double? viewportWidthOverride, double? viewportHeightOverride) => throw new NotSupportedException();
    public SnapshotSpan GetTextElementSpan(SnapshotPoint point) => throw new NotSupportedException();
    public void Close() => throw new NotSupportedException();
    public void QueueSpaceReservationStackRefresh() => throw new NotSupportedException();
    public ITextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint bufferPosition) => throw new NotSupportedException();

    private sealed class DataModel(ITextBuffer buffer) : ITextDataModel
    {
        public ITextBuffer DocumentBuffer => buffer;
        public ITextBuffer DataBuffer => throw new NotSupportedException();
        public IContentType ContentType => throw new NotSupportedException();
        public event EventHandler<TextDataModelContentTypeChangedEventArgs> ContentTypeChanged { add { } remove { } }
    }
}

/// <summary>
/// The caret follows edits, staying after text inserted at it.
/// </summary>
public sealed class TextCaret(TextView view, int position) : ITextCaret
{
    private ITrackingPoint _point = view.TextSnapshot.CreateTrackingPoint(position, PointTrackingMode.Positive);

    public CaretPosition Position => new(new VirtualSnapshotPoint(_point.GetPoint(view.TextSnapshot)), new MappingPoint(), PositionAffinity.Successor);

    public CaretPosition MoveTo(SnapshotPoint bufferPosition)
    {
        _point = bufferPosition.Snapshot.CreateTrackingPoint(bufferPosition.Position, PointTrackingMode.Positive);
        return Position;
    }

    /// <summary>
    /// Drops the affinity, so Position always reports Successor, where Visual Studio keeps the
    /// affinity given to MoveTo.
    /// </summary>
    public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity) => MoveTo(bufferPosition);
    public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) => MoveTo(bufferPosition);
    public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition) => MoveTo(bufferPosition.Position);
    public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity) => MoveTo(bufferPosition.Position);
    public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) => MoveTo(bufferPosition.Position);
    public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate) => throw new NotSupportedException();
    public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate, bool captureHorizontalPosition) => throw new NotSupportedException();
    public CaretPosition MoveTo(ITextViewLine textLine) => throw new NotSupportedException();
    public CaretPosition MoveToPreferredCoordinates() => throw new NotSupportedException();
    public CaretPosition MoveToNextCaretPosition() => throw new NotSupportedException();
    public CaretPosition MoveToPreviousCaretPosition() => throw new NotSupportedException();
    public void EnsureVisible() => throw new NotSupportedException();
    public ITextViewLine ContainingTextViewLine => throw new NotSupportedException();
    public double Left => throw new NotSupportedException();
    public double Width => throw new NotSupportedException();
    public double Right => throw new NotSupportedException();
    public double Top => throw new NotSupportedException();
    public double Height => throw new NotSupportedException();
    public double Bottom => throw new NotSupportedException();
    public bool InVirtualSpace => false;
    public bool OverwriteMode => false;
    public bool IsHidden { get; set; }
    /// <summary>
    /// Handlers are dropped, so moving the caret raises nothing, where Visual Studio raises
    /// PositionChanged on each move.
    /// </summary>
    public event EventHandler<CaretPositionChangedEventArgs> PositionChanged { add { } remove { } }

    private sealed class MappingPoint : IMappingPoint
    {
        public ITextBuffer AnchorBuffer => throw new NotSupportedException();
        public IBufferGraph BufferGraph => throw new NotSupportedException();
        public SnapshotPoint? GetPoint(ITextBuffer targetBuffer, PositionAffinity affinity) => throw new NotSupportedException();
        public SnapshotPoint? GetPoint(ITextSnapshot targetSnapshot, PositionAffinity affinity) => throw new NotSupportedException();
        public SnapshotPoint? GetPoint(Predicate<ITextBuffer> match, PositionAffinity affinity) => throw new NotSupportedException();
        public SnapshotPoint? GetInsertionPoint(Predicate<ITextBuffer> match) => throw new NotSupportedException();
    }
}

/// <summary>
/// A word is a run of letters, digits and underscores; any other character is its own extent,
/// significant unless it is whitespace.
/// </summary>
public sealed class TextStructureNavigator : ITextStructureNavigator
{
    /// <summary>
    /// One fixed rule serves every content type, where a Visual Studio navigator follows the tokens
    /// of its own language.
    /// </summary>
    public TextExtent GetExtentOfWord(SnapshotPoint currentPosition)
    {
        static bool IsWordChar(char character) => char.IsLetterOrDigit(character) || character == '_';
        var snapshot = currentPosition.Snapshot;
        var position = currentPosition.Position;
        if (position == snapshot.Length || !IsWordChar(snapshot[position]))
        {
            return new TextExtent(new SnapshotSpan(snapshot, position, position == snapshot.Length ? 0 : 1), position < snapshot.Length && !char.IsWhiteSpace(snapshot[position]));
        }

        var start = position;
        while (start > 0 && IsWordChar(snapshot[start - 1])) start--;
        var end = position;
        while (end < snapshot.Length && IsWordChar(snapshot[end])) end++;
        return new TextExtent(new SnapshotSpan(snapshot, Span.FromBounds(start, end)), true);
    }

    public IContentType ContentType => throw new NotSupportedException();
    public SnapshotSpan GetSpanOfEnclosing(SnapshotSpan activeSpan) => throw new NotSupportedException();
    public SnapshotSpan GetSpanOfFirstChild(SnapshotSpan activeSpan) => throw new NotSupportedException();
    public SnapshotSpan GetSpanOfNextSibling(SnapshotSpan activeSpan) => throw new NotSupportedException();
    public SnapshotSpan GetSpanOfPreviousSibling(SnapshotSpan activeSpan) => throw new NotSupportedException();
}
