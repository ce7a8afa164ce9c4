/*
 * Draws a narrow strip beside the editor's vertical scroll bar, with one colored band for each
 * tracking diff the current review holds for this view's document, and a click on a band jumps to
 * its diff. Editor layout changes, scroll-bar track and map changes, and a switch of review all
 * call Refresh. Refresh only updates the visibility and the map subscription, clears the hit-test
 * markers and asks for a redraw. OnRender then rebuilds _markers from the diffs' current spans, so
 * the mouse handlers see only the bands drawn in the last render. Closing the view disposes the
 * margin and detaches its handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CSharpLogger;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;

namespace DorbeFen
{
    public sealed class ReviewDiffMargin : FrameworkElement, IWpfTextViewMargin
    {
        public const string MarginName = "CalsaLia.TrackingDiff.Overview";

        private readonly IWpfTextView _view;
        private readonly IVerticalScrollBar _scrollBar;
        private readonly IOutliningManagerService _outliningManagerService;
        /// <summary>
        /// Holds each band drawn by the last OnRender, in margin coordinates, paired with its diff;
        /// FindDiff hit-tests against it, and it stays empty between a Refresh and the next render.
        /// </summary>
        private readonly List<(ITrackingDiff Diff, Rect Bounds)> _markers = new List<(ITrackingDiff, Rect)>();
        /// <summary>
        /// The scroll map whose MappingChanged event is currently handled; Refresh swaps this
        /// subscription when the scroll bar hands out another map.
        /// </summary>
        private IScrollMap _map;
        private bool _disposed;

        public ReviewDiffMargin(
            IWpfTextView view,
            IVerticalScrollBar scrollBar,
            IOutliningManagerService outliningManagerService)
        {
            _view = view;
            _scrollBar = scrollBar;
            _outliningManagerService = outliningManagerService;
            // A fixed 8-pixel strip; OnRender insets each band by 1 pixel on each side.
            Width = 8;
            ClipToBounds = true;
            SnapsToDevicePixels = true;

            AutomationProperties.SetName(this, "Review diff overview");
            ToolTipService.SetInitialShowDelay(this, 150);

            _view.LayoutChanged += HandleLayoutChanged;
            _view.Closed += HandleClosed;
            _scrollBar.TrackSpanChanged += HandleScrollChanged;
            ReviewDiff.ReviewDiffInstanceChanged += HandleReviewChanged;

            // Sets the visibility and subscribes to the scroll map right away, instead of waiting
            // for the first layout event.
            Refresh();
        }

        public FrameworkElement VisualElement
        {
            get
            {
                // Each margin member throws once the margin is disposed.
                ThrowIfDisposed();
                return this;
            }
        }

        public double MarginSize
        {
            get
            {
                ThrowIfDisposed();
                return ActualWidth;
            }
        }

        public bool Enabled
        {
            get
            {
                ThrowIfDisposed();
                return Visibility == Visibility.Visible;
            }
        }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            ThrowIfDisposed();
            // The name is matched case-insensitively; any other name gets null.
            return string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;
        }

        private void Refresh()
        {
            using var _ = new LogTaskPerformance("ReviewDiffMargin.Refresh");

            if (_disposed || _view.IsClosed) return;

            // The old map is unsubscribed before the new one is taken, so a replaced map can't
            // keep calling back into this margin.
            if (!ReferenceEquals(_map, _scrollBar.Map))
            {
                if (_map != null) _map.MappingChanged -= HandleScrollChanged;
                _map = _scrollBar.Map;
                if (_map != null) _map.MappingChanged += HandleScrollChanged;
            }

            // The strip collapses when the review has no tracking diffs for this view's document
            // buffer, so it takes no room.
            Visibility = ReviewDiff.Instance.TrackingDiffsByBuffer
                .Contains(_view.TextDataModel.DocumentBuffer)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The old markers no longer match the layout, and they stay empty until OnRender draws
            // again.
            _markers.Clear();
            ToolTip = null;
            Cursor = Cursors.Arrow;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            using var _ = new LogTaskPerformance("ReviewDiffMargin.OnRender");

            base.OnRender(drawingContext);
            _markers.Clear();

            // Before a map exists, or while the margin has no size, nothing is drawn and no marker
            // is left to be clicked.
            if (_disposed || _view.IsClosed || _map == null || ActualWidth <= 0 || ActualHeight <= 0) return;

            // A transparent fill makes the whole strip hit-testable, so mouse moves and clicks
            // reach the margin between bands too.
            drawingContext.DrawRectangle(
                Brushes.Transparent,
                null,
                new Rect(0, 0, ActualWidth, ActualHeight));

            var snapshot = _view.TextDataModel.DocumentBuffer.CurrentSnapshot;
            var lookup = ReviewDiff.Instance.TrackingDiffsByBuffer[snapshot.TextBuffer];

            foreach (var diff in lookup)
            {
                var baseSpan = diff.GetNewTextSpan(snapshot);
                // One diff can give several spans when the buffer graph splits it, and each span
                // becomes its own band.
                foreach (var span in _view.GetDiffMarginSpans(baseSpan))
                {
                    // The band is clamped into the visible scroll-bar track, which is itself
                    // limited to the margin's height.
                    var (top, height) = ReviewDiffMarginFunctions.GetDiffMarkerBand(
                        _scrollBar.GetYCoordinateOfBufferPosition(span.Start),
                        _scrollBar.GetYCoordinateOfBufferPosition(span.End),
                        Math.Max(0d, _scrollBar.TrackSpanTop),
                        Math.Min(ActualHeight, _scrollBar.TrackSpanBottom));
                    // Bands with nothing to show, such as those from non-finite coordinates or an
                    // empty track, are skipped and never added to _markers.
                    if (height <= 0) continue;

                    var bounds = new Rect(1, top, Math.Max(0, ActualWidth - 2), height);
                    _markers.Add((diff, bounds));
                    drawingContext.DrawRectangle(diff.GetDiffMarkerBrush(), null, bounds);
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (_disposed || _view.IsClosed) return;

            var diff = FindDiff(e.GetPosition(this).Y);
            if (diff == null) return;

            // The click is consumed even when the diff is gone, because markers come from an
            // earlier render; navigation happens only if the current review still holds that diff.
            e.Handled = true;
            if (!ReviewDiff.Instance.TrackingDiffs.Contains(diff)) return;
            ReviewDiffFunctions.GoToReviewDiff(_view, diff, _outliningManagerService);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_disposed || _view.IsClosed)
                return;

            var diff = FindDiff(e.GetPosition(this).Y);
            Cursor = diff == null ? Cursors.Arrow : Cursors.Hand;
            if (diff == null)
            {
                ToolTip = null;
                return;
            }

            // LineNumber is zero-based, so adding one gives the line number shown in the editor.
            var line = diff.GetNewTextSpan(_view.TextDataModel.DocumentBuffer.CurrentSnapshot)
                .Start.GetContainingLine().LineNumber + 1;
            // Any diff that is neither added nor removed is labeled Changed.
            var kind = diff is AddedTrackingDiff ? "Added" : diff is RemovedTrackingDiff ? "Removed" : "Changed";
            ToolTip = $"{kind} diff at line {line} — click to jump";
        }

        /// <summary>
        /// Matches bands up to 2 pixels above or below, and among matches picks the closest center:
        /// with bands 10–14 and 15–19 and y = 15, both match at distances 3 and 2, so the second
        /// wins.
        /// </summary>
        private ITrackingDiff FindDiff(double y) => _markers
            .Where(marker => y >= marker.Bounds.Top - 2 && y <= marker.Bounds.Bottom + 2)
            .OrderBy(marker => Math.Abs(y - (marker.Bounds.Top + marker.Bounds.Height / 2)))
            .Select(marker => marker.Diff)
            .FirstOrDefault();

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Bands depend on ActualWidth and ActualHeight, so a size change needs a new render.
            InvalidateVisual();
        }

        private void HandleReviewChanged(ReviewDiff previousReview, ReviewDiff review)
        {
            // Refreshes only when the previous and the new review differ in their diffs for this
            // buffer; changes to other buffers are ignored.
            if (!ReviewDiffFunctions.HasSameTrackingDiffs(
                review,
                previousReview,
                _view.TextDataModel.DocumentBuffer))
            {
                Refresh();
            }
        }

        private void HandleLayoutChanged(object sender, TextViewLayoutChangedEventArgs e) => Refresh();
        private void HandleScrollChanged(object sender, EventArgs e) => Refresh();
        /// <summary>
        /// Closing the view disposes the margin, which also removes its handler from the static
        /// ReviewDiffInstanceChanged event that would otherwise keep the margin alive.
        /// </summary>
        private void HandleClosed(object sender, EventArgs e) => Dispose();

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            ReviewDiff.ReviewDiffInstanceChanged -= HandleReviewChanged;
            _view.LayoutChanged -= HandleLayoutChanged;
            _view.Closed -= HandleClosed;
            _scrollBar.TrackSpanChanged -= HandleScrollChanged;
            if (_map != null) _map.MappingChanged -= HandleScrollChanged;
            _markers.Clear();
            ToolTip = null;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ReviewDiffMargin));
        }
    }
}
