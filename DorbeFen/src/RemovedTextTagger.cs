using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using CSharpLogger;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Threading;

namespace DorbeFen
{
    public sealed class RemovedTextTagger : ITagger<InterLineAdornmentTag>
    {
        #region Fields

        /// <summary>
        /// The text view containing this tagger.
        /// </summary>
        private ITextView _view;

        /// <summary>
        /// The classification format map for the view.
        /// </summary>
        private IClassificationFormatMap _formats;

        /// <summary>
        /// The classification type registry service.
        /// </summary>
        private IClassificationTypeRegistryService _classificationTypes;

        /// <summary>
        /// The semantic classifications for a tracking diff
        /// </summary>
        private readonly ConditionalWeakTable<ITrackingDiff, ImmutableList<ClassifiedSpan>>
            _classifications;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new RemovedTextTagger.
        /// </summary>
        /// <param name="view">The view containing this tagger.</param>
        /// <param name="formats">The classification format map for the view.</param>
        /// <param name="classificationTypes">The classification type registry service.</param>
        public RemovedTextTagger(ITextView view,
            IClassificationFormatMap formats,
            IClassificationTypeRegistryService classificationTypes)
        {
            _view = view;
            _formats = formats;
            _classificationTypes = classificationTypes;
            _classifications =
                new ConditionalWeakTable<ITrackingDiff, ImmutableList<ClassifiedSpan>>();
        }

        #endregion

        #region ITagger

        /// <summary>
        /// An event raised when any tag changes.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Gets all of the tags that overlap a given set of spans.
        /// </summary>
        /// <param name="requestedSpans">The spans for which tags are requested.</param>
        /// <returns>The deleted text tags.</returns>
        public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(
            NormalizedSnapshotSpanCollection requestedSpans)
        {
            using (var task = new LogTaskPerformance("RemovedTextTagger.GetTags"))
            {
                if (requestedSpans.Count == 0)
                {
                    return Array.Empty<ITagSpan<InterLineAdornmentTag>>();
                }

                // Materialized here so the count can be logged and the tags are produced inside
                // the timed scope instead of lazily after it.
                var tags = GetRemovedTextTags(requestedSpans).ToList();
                // Builds the result string only when logging is enabled; MaxValue means no
                // threshold is set.
                if (task.LogThreshold != TimeSpan.MaxValue)
                {
                    task.TaskResult =
                        $"tags={tags.Count}, requestedSpans={requestedSpans.Count}, diffsUnderReview={ReviewDiff.Instance.TrackingDiffs.Count}";
                }

                return tags;
            }
        }

        /// <summary>
        /// Gets all of the tags that overlap a given set of spans.
        /// </summary>
        /// <param name="requestedSpans">The spans for which tags are requested.</param>
        /// <returns>The removed text tags.</returns>
        private IEnumerable<ITagSpan<InterLineAdornmentTag>> GetRemovedTextTags(
            NormalizedSnapshotSpanCollection requestedSpans)
        {
            var diffs = ReviewDiff.Instance.TrackingDiffsByBuffer;

            // All requested spans share one snapshot, so the first span gives the buffer. The
            // Count check in GetTags keeps the list from being empty here.
            var buffer = requestedSpans[0].Snapshot.TextBuffer;

            // Distinct stops a diff that overlaps several requested spans from producing duplicate
            // tags.
            foreach (var diff in
                     diffs[buffer].Intersecting(requestedSpans).Distinct())
            {
                var shownRemoval =
                    ReviewDiffFunctions.GetShownRemoval(diff, requestedSpans[0].Snapshot);
                if (shownRemoval.HasValue)
                {
                    var (replacedSpan, removedText) = shownRemoval.Value;

                    // Show the removed text at the start of the span that replaced it.
                    yield return new TagSpan<InterLineAdornmentTag>(
                        new SnapshotSpan(replacedSpan.Start, 0),
                        ReviewDiffFunctions.CreateRemovedTextTag(
                            removedText.TrimOneTrailingNewLine(),
                            GetClassifications(diff, replacedSpan, removedText),
                            GetForeground, _view,
                            !VisualStudio.IsEndOfNonEmptyLastLine(replacedSpan.Start)));
                }
            }
        }

        private Brush GetForeground(string classificationTypeName)
        {
            var classificationType =
                _classificationTypes.GetClassificationType(classificationTypeName);
            // Falls back to the default text colour when the classification name is not
            // registered.
            return classificationType == null
                ? _formats.DefaultTextProperties.ForegroundBrush
                : _formats.GetTextProperties(classificationType).ForegroundBrush;
        }

        /// <summary>
        /// The table holds diffs weakly, so cached classifications go away once a diff is no longer
        /// referenced.
        /// </summary>
        private ImmutableList<ClassifiedSpan> GetClassifications(ITrackingDiff diff,
            SnapshotSpan replacedSpan,
            string removedText)
        {
            // Fetch cached classifications from the tracking diff if they were already computed
            if (_classifications.TryGetValue(diff, out var classifications))
            {
                return classifications;
            }

            // Don't await the classifications to avoid hanging the UI thread, but cache an
            // empty immutable list for now, to be replaced once they have been computed
            _classifications.Add(diff, ImmutableList.Create<ClassifiedSpan>());

            var document = replacedSpan.Snapshot.GetOpenDocumentInCurrentContextWithChanges();
            if (document != null) // May be the case the first time after text view activation
            {
                async Task ClassifyAndCache()
                {
                    // Moves off the UI thread before classifying, so Roslyn work never blocks the
                    // editor.
                    await TaskScheduler.Default;
                    var classified =
                        await ReviewDiffFunctions.ClassifyRemovedTextAsync(document,
                            replacedSpan.Span,
                            removedText);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    // Runs on the main thread after the switch, so the check and the cache update
                    // cannot overlap GetTags. A closed view or a diff no longer under review drops
                    // the result without raising TagsChanged.
                    if (_view.IsClosed || !ReviewDiff.Instance.TrackingDiffs.Contains(diff))
                    {
                        return; // Discard result of one no longer needed
                    }

                    // Replace the empty list cached above
                    _classifications.Remove(diff);
                    _classifications.Add(diff, classified);
                    NotifyTagsChanged();
                }

                // FileAndForget means GetTags never waits on the classification, and failures are
                // reported under the given name instead of being thrown here.
                ThreadHelper.JoinableTaskFactory.RunAsync(ClassifyAndCache)
                    .FileAndForget("CalsaLia/ReviewDiff/ClassifyRemovedText");
            }

            return ImmutableList.Create<ClassifiedSpan>();
        }

        /// <summary>
        /// Raises the event over the whole current document buffer, so every removed-text tag is
        /// requested again, not only the one whose classification changed.
        /// </summary>
        public void NotifyTagsChanged()
        {
            var snapshot = _view.TextDataModel.DocumentBuffer.CurrentSnapshot;
            TagsChanged?.Invoke(this,
                new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }

        #endregion
    }
}
