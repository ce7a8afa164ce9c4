using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen;

/// <summary>
///     A classifier provider for highlighting named parameters and method names in C# source code.
/// </summary>
[Export(typeof(IClassifierProvider))]
[ContentType("csharp")]
internal class NamedParameterClassifierProvider : IClassifierProvider {
    /// <summary>
    ///     Import the classification registry to be used for getting a reference
    ///     to the custom classification type later.
    /// </summary>
    [Import]
    public IClassificationTypeRegistryService ClassificationTypeRegistry { get; set; } = null!;

    /// <summary>
    ///     Gets a classifier for the given text buffer.
    /// </summary>
    /// <param name="textBuffer">The <see cref="ITextBuffer" /> to classify.</param>
    /// <returns>A classifier for the text buffer, or null if the provider cannot do so in its current state.</returns>
    public IClassifier? GetClassifier(ITextBuffer textBuffer) {
        // One classifier is kept per text buffer, so its cached syntax root and pending span are
        // shared by every caller on that buffer.
        return textBuffer.Properties.GetOrCreateSingletonProperty(() => CreateNamedParameterClassifier());
    }

    public NamedParameterClassifier CreateNamedParameterClassifier() {
        return new NamedParameterClassifier(ClassificationTypeRegistry);
    }
}

/// <summary>
///     Classifier that maps Roslyn classifications of the current document to editor classification spans.
/// </summary>
public class NamedParameterClassifier : IClassifier {
    /// <summary>
    ///     This defines the classification type for named parameters.
    /// </summary>
    [Export]
    [Name("CalsaLia - Named Parameter")]
    [BaseDefinition("User Members - Parameters")]
    internal static ClassificationTypeDefinition? NamedParameterDefinition = null!;

    /// <summary>
    ///     This defines the classification type for method names.
    /// </summary>
    [Export]
    [Name("CalsaLia - Method Name")]
    internal static ClassificationTypeDefinition? MethodNameDefinition = null!;

    private ITextSnapshot? _classifiedSnapshot;
    private SnapshotSpan? _requestedSpan;
    private SyntaxNode? _syntaxRoot;
    private bool _isUpdating;

    public NamedParameterClassifier(IClassificationTypeRegistryService classificationTypeRegistryService) {
        ClassificationTypeRegistry = classificationTypeRegistryService;
    }

    public IClassificationTypeRegistryService ClassificationTypeRegistry { get; }

    #region IClassifier

    /// <summary>
    ///     An event that occurs when the classification of a span of text has changed.
    /// </summary>
    public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

    /// <summary>
    ///     Gets all the <see cref="ClassificationSpan" /> objects that intersect with the given range of text.
    /// </summary>
    /// <remarks>
    ///     This method scans the given SnapshotSpan for potential matches for this classification.
    /// </remarks>
    /// <param name="span">The snapshot span to examine.</param>
    /// <returns>
    ///     A list of ClassificationSpans that represent spans identified to be a part of this classification.
    /// </returns>
    public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span) {
        using var logger = new LogTaskPerformance(nameof(NamedParameterClassifier) + "." + nameof(GetClassificationSpans));
        
        // Requests for older snapshots get no spans, because the cached spans are always mapped
        // onto the current snapshot.
        if (span.IsEmpty || span.Snapshot != span.Snapshot.TextBuffer.CurrentSnapshot) return new List<ClassificationSpan>();
        // Requested spans build up into one covering span that is carried forward across edits, so
        // a single background update covers every range asked for since the last one.
        _requestedSpan = _requestedSpan?.TranslateTo(span.Snapshot, SpanTrackingMode.EdgeInclusive) ?? span;
        var requestedSpan = _requestedSpan.Value;
        _requestedSpan = new SnapshotSpan(span.Snapshot, Span.FromBounds(Math.Min(requestedSpan.Start.Position, span.Start.Position), Math.Max(requestedSpan.End.Position, span.End.Position)));
        // The _isUpdating flag keeps at most one update running; later requests only widen
        // _requestedSpan, and the running loop picks that up.
        if (_classifiedSnapshot != span.Snapshot && !_isUpdating) {
            _isUpdating = true;
            VsTaskLibraryHelper.FileAndForget(ThreadHelper.JoinableTaskFactory.RunAsync(UpdateClassificationAsync), "CalsaLia/Classification");
        }

        // Until the first update finishes, the spans come from the previous syntax root or are
        // empty. The change event makes the editor ask again.
        return GetCachedClassifications(span)
            .Select(classification =>
                new ClassificationSpan(classification.TextSpan.GetSnapshotSpan(span.Snapshot), ClassificationTypeRegistry.GetClassificationTypeOrThrow(classification.ClassificationType)))
            .ToList();
    }

    private IEnumerable<ClassifiedSpan> GetCachedClassifications(in SnapshotSpan span) {
        // The cached root belongs to _classifiedSnapshot, so spans are read against that snapshot
        // and then mapped onto the requested one.
        return _syntaxRoot?.GetEditorClassifications(_classifiedSnapshot!, span) ?? [];
    }

    private async Task UpdateClassificationAsync() {
        SnapshotSpan? changedSnapshotSpan = null;
        try {
            while (true) {
                // Fields are copied on the main thread before switching to the thread pool,
                // because they are only written on the main thread.
                var requestedSpan = _requestedSpan!.Value;
                var newSnapshot = requestedSpan.Snapshot;
                var classifiedSnapshot = _classifiedSnapshot;
                var syntaxRoot = _syntaxRoot;

                await TaskScheduler.Default;

                SyntaxNode? newSyntaxRoot = null;
                if (newSnapshot.GetOpenDocumentInCurrentContextWithChanges() is { } document) {
                    newSyntaxRoot = await document.GetSyntaxRootAsync().ConfigureAwait(false);
                }

                // Old and new classifications for the same span are compared so the change event
                // covers only the range that differs.
                List<ClassifiedSpan> classifications = syntaxRoot?.GetEditorClassifications(classifiedSnapshot!, requestedSpan).ToList() ?? new List<ClassifiedSpan>();
                List<ClassifiedSpan> newClassifications = newSyntaxRoot?.GetEditorClassifications(requestedSpan.GetTextSpan()).ToList() ?? new List<ClassifiedSpan>();
                var hasChanged = classifications.TryGetClassificationChangedSpan(newClassifications, out TextSpan classificationChangedSpan);

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // If the buffer changed or the span grew during the background work, the loop runs
                // again so no stale result is stored.
                _requestedSpan = _requestedSpan.Value.TranslateTo(newSnapshot.TextBuffer.CurrentSnapshot, SpanTrackingMode.EdgeInclusive);

                if (requestedSpan != _requestedSpan.Value) continue;
                _classifiedSnapshot = newSnapshot;
                _syntaxRoot = newSyntaxRoot;

                if (hasChanged) {
                    changedSnapshotSpan = classificationChangedSpan.GetSnapshotSpan(newSnapshot);
                }

                break;
            }
        } finally {
            // The flag is reset on the main thread even when the work throws, otherwise no later
            // update could ever start.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _isUpdating = false;
        }

        // The event is raised after the flag is cleared, so a GetClassificationSpans call it
        // triggers can start a new update.
        if (changedSnapshotSpan is { } snapshotSpan) {
            using var logger = new LogTaskPerformance(nameof(NamedParameterClassifier) + "." + nameof(ClassificationChanged));
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(snapshotSpan));
        }
    }

    #endregion
    
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "CalsaLia - Named Parameter")]
    [Name("CalsaLia - Named Parameter")]
    [UserVisible(true)]
    [Order(After = Priority.High)] //to set the priority
    internal sealed class NamedParameterFormat : ClassificationFormatDefinition {
        public NamedParameterFormat() {
            ForegroundColor = System.Windows.Media.Colors.Gray;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "CalsaLia - Method Name")]
    [Name("CalsaLia - Method Name")]
    [UserVisible(true)]
    [Order(After = Priority.High)] //to set the priority
    internal sealed class MethodNameFormat : ClassificationFormatDefinition {
        public MethodNameFormat() {
            IsBold = true;
        }
    }
}
