/*
 * For each document text view, draws review bars in its own adornment layer: one bar at the
 * viewport's right for the diff at the caret and one for the diff under the mouse, plus a file bar
 * centered near the viewport bottom. TextViewCreated keeps the hovered diff in a captured local
 * and wires layout, caret, visibility, mouse and review-instance events to the local Redraw.
 * Redraw clears the layer and rebuilds every bar from scratch. The review-instance event is
 * static, so its handler is removed when the view closes.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;

namespace DorbeFen
{
  /// <summary>
  /// Review bars adorning the editor. The caret's diff and the hovered diff each get a bar
  /// with navigation, undo and keep buttons. A file bar is centered at the bottom of the
  /// viewport.
  /// </summary>
  [Export(typeof(IWpfTextViewCreationListener))]
  [ContentType("text")]
  [TextViewRole(PredefinedTextViewRoles.Document)]
  public sealed class ReviewDiffBars : IWpfTextViewCreationListener
  {
    private const string LayerName = "CalsaLia.TrackingDiff.Bars";

    /// <summary>
    /// Exported so the editor creates the layer named by LayerName, ordered above the text layer.
    /// </summary>
    [Export(typeof(AdornmentLayerDefinition))]
    [Name(LayerName)]
    [Order(After = "Text")]
    public AdornmentLayerDefinition LayerDefinition { get; set; }

    public void TextViewCreated(IWpfTextView view)
    {
      var layer = view.GetAdornmentLayer(LayerName);
      // Shared by Redraw and HoveredDiffChanged; holds the diff under the mouse, or null.
      ITrackingDiff hoveredDiff = null;

      // Draws the bars of the caret's and the hovered diff and the file bar.
      void Redraw()
      {
        using (new CSharpLogger.LogTaskPerformance("ReviewDiffBars.Redraw"))
        {
          if (view.IsClosed || !view.VisualElement.IsVisible)
            return;
          // Clearing comes before the layout and diff checks, so the layer is left empty during
          // layout or when the buffer has no review diffs. A closed or hidden view returns earlier
          // and keeps its old adornments.
          layer.RemoveAllAdornments();

          if (view.InLayout || view.TextViewLines == null ||
              !view.GetReviewDiffs().Any())
          {
            return;
          }

          ITrackingDiff caretDiff = view.GetCaretDiff();
          // Only entries found among the view's review diffs get a bar, so a null or no longer
          // reviewed hovered diff is dropped, and Distinct keeps one bar when caret and mouse are
          // on the same diff.
          foreach (var diff in new[] { caretDiff, hoveredDiff }
            .Where(diff => view.GetReviewDiffs().Contains(diff)).Distinct())
          {
            var top = view.GetDiffBarTop(diff);
            // Null when the diff's first line isn't among the formatted lines, for example
            // scrolled out of view.
            if (!top.HasValue)
              continue;
            // Only the caret's bar shows shortcut text.
            AddAdornment(diff.CreateDiffBar(withShortcuts: diff == caretDiff),
              AdornmentPositioningBehavior.ViewportRelative,
              size => new Point(view.ViewportRight - size.Width - 10, top.Value));
          }

          // For a viewport at left 0 and 800 wide with a 300-wide bar, x is 0 + (800 - 300) / 2 =
          // 250; the bar sits 14 above the viewport bottom.
          AddAdornment(view.TextBuffer.CreateFileBar(), AdornmentPositioningBehavior.TextRelative,
            size => new Point(
              view.ViewportLeft + (view.ViewportWidth - size.Width) / 2,
              view.ViewportBottom - size.Height - 14));
        }
      }

      void AddAdornment(FrameworkElement bar, AdornmentPositioningBehavior behavior, Func<Size, Point> position)
      {
        // Measuring with unbounded space fills DesiredSize with the bar's natural size, which the
        // position callbacks need before placing it.
        bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var point = position(bar.DesiredSize);
        // No visual span or tag is given, so the adornment is removed only by RemoveAllAdornments
        // in the next Redraw.
        layer.AddAdornment(behavior, null, null,
          Wpf.AtCanvasPosition(bar, point.X, point.Y), null);
      }

      // A named local function, so the same delegate can be unsubscribed from the static event on
      // close.
      void OnReviewDiffInstanceChanged(ReviewDiff previousReview, ReviewDiff review) => Redraw();

      view.LayoutChanged += (_, _) => Redraw();
      view.Caret.PositionChanged += (_, _) => Redraw();
      ReviewDiff.ReviewDiffInstanceChanged += OnReviewDiffInstanceChanged;
      // Without this, the static event would keep a reference to the closed view and keep calling
      // Redraw for it.
      view.Closed += delegate { ReviewDiff.ReviewDiffInstanceChanged -= OnReviewDiffInstanceChanged; };
      view.VisualElement.IsVisibleChanged += (_, _) => Redraw();

      view.VisualElement.MouseMove += (_, eventArgs) =>
      {
        // Mouse Y is relative to the visual element; adding ViewportTop turns it into the text
        // coordinates TextViewLines uses. Null when lines aren't formatted or no line is at that
        // height.
        var line = view.TextViewLines?.GetTextViewLineContainingYCoordinate(
          eventArgs.GetPosition(view.VisualElement).Y + view.ViewportTop);
        HoveredDiffChanged(line != null ? view.GetReviewDiffs().AtLine(line.Start.GetContainingLine()) : null);
      };
      view.VisualElement.MouseLeave += (_, _) => HoveredDiffChanged(null);

      void HoveredDiffChanged(ITrackingDiff diff)
      {
        // MouseMove fires often, so Redraw runs only when the hovered diff actually changes.
        if (diff != hoveredDiff)
        {
          hoveredDiff = diff;
          Redraw();
        }
      }
    }
  }
}
