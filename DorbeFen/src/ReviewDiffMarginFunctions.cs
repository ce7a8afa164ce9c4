/*
 * Turns a tracking diff into margin geometry: a brush for each diff kind, the spans in the view's
 * top snapshot that the diff's span maps to, and a pixel band clamped into the scroll-bar track.
 * ReviewDiffMargin calls all three while it renders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace DorbeFen
{
    public static class ReviewDiffMarginFunctions
    {
        public static Brush GetDiffMarkerBrush(this ITrackingDiff diff)
            => diff is RemovedTrackingDiff
                ? ReviewDiffBrushes.RemovedBackground
                : ReviewDiffBrushes.AddedBackground;

        /// <summary>
        /// Handles three cases. A span already in the view's buffer is translated to its current
        /// snapshot. An empty span is mapped as a point, trying the following side first and then
        /// the preceding one, and yields nothing if neither maps. Any other span is mapped up
        /// through the buffer graph and can yield several pieces or none.
        /// </summary>
        public static IEnumerable<SnapshotSpan> GetDiffMarginSpans(this ITextView view, SnapshotSpan span)
        {
            if (ReferenceEquals(span.Snapshot.TextBuffer, view.TextBuffer))
            {
                yield return span.TranslateTo(view.TextSnapshot, SpanTrackingMode.EdgeInclusive);
                yield break;
            }

            if (span.IsEmpty)
            {
                var point = view.BufferGraph.MapUpToSnapshot(
                    span.Start,
                    PointTrackingMode.Negative,
                    PositionAffinity.Successor,
                    view.TextSnapshot)
                    ?? view.BufferGraph.MapUpToSnapshot(
                        span.Start,
                        PointTrackingMode.Negative,
                        PositionAffinity.Predecessor,
                        view.TextSnapshot);
                if (point != null) yield return new SnapshotSpan(point.Value, 0);
                yield break;
            }

            foreach (var mapped in view.BufferGraph.MapUpToSnapshot(
                span,
                SpanTrackingMode.EdgeInclusive,
                view.TextSnapshot))
            {
                yield return mapped;
            }
        }

        public static (double Top, double Height) GetDiffMarkerBand(
            double start,
            double end,
            double trackTop,
            double trackBottom)
        {
            // Non-finite input or an empty track gives a zero-height band, which the caller skips.
            if (!IsFinite(start) || !IsFinite(end) || !IsFinite(trackTop) || !IsFinite(trackBottom)
                || trackBottom <= trackTop)
            {
                return (0, 0);
            }

            // A band is at least 4 pixels tall but never taller than the track, and its top keeps
            // it inside the track: with start 499, end 500 and a track of 0–500, the height is 4
            // and the top is min(499, 496) = 496.
            var height = Math.Min(trackBottom - trackTop, Math.Max(4, Math.Abs(end - start)));
            var top = Math.Max(trackTop, Math.Min(Math.Min(start, end), trackBottom - height));
            return (top, height);
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
