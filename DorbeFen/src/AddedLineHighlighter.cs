/*
 * Paints a full-width background behind each band of added text in document views. For each
 * created view it gets its own adornment layer and a local Redraw that clears the layer, then adds
 * one rectangle per band from ReviewDiffFunctions. Redraw runs after each layout change and on
 * each review diff change.
 */
using System.ComponentModel.Composition;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen;

//Highlights each line that's been added
[Export(typeof(IWpfTextViewCreationListener))]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public sealed class AddedLineHighlighter : IWpfTextViewCreationListener
{
    /// <summary>
    /// Must match the exported layer name, since GetAdornmentLayer finds the layer by it.
    /// </summary>
    private const string LayerName = "CalsaLia.TrackingDiff.AddedLines";

    [Export(typeof(AdornmentLayerDefinition))]
    [Name(LayerName)]
    [Order(Before = "SelectionAndProvisionHighlight")]
    public AdornmentLayerDefinition LayerDefinition { get; set; } = null!;

    public void TextViewCreated(IWpfTextView view)
    {
        IAdornmentLayer layer = view.GetAdornmentLayer(LayerName);

        void Redraw()
        {
            using var _ = new CSharpLogger.LogTaskPerformance($"{nameof(AddedLineHighlighter)}.{nameof(Redraw)}");
            // Clearing first removes stale rectangles even when the early return skips redrawing.
            layer.RemoveAllAdornments();
            if (view.IsClosed || view.InLayout || view.TextViewLines == null)
                return;
            var added = ReviewDiffFunctions.GetAddedLineBands(view.TextViewLines, ReviewDiffFunctions.GetAddedSpans(view));
            foreach ((double top, double bottom) in added)
            {
                //Background across the whole width of the added line
                layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, new Rectangle { Width = view.ViewportWidth, Height = bottom - top, Fill = ReviewDiffBrushes.AddedBackground }.AtCanvasPosition(view.ViewportLeft, top), null);
            }
        }

        double spaceAboveFirstLine = 0.0;
        view.LayoutChanged += (_, e) =>
        {
            //Avoid a jump from space above the first line
            var first = view.TextViewLines.FirstVisibleLine;
            if (first.Start.Position == 0)
            {
                // Reveals only when the gap above the document's first line has grown since the
                // last layout and its text sits within half a pixel of the viewport top.
                if (first.TextTop - first.Top > spaceAboveFirstLine && first.TextTop >= view.ViewportTop - 0.5)
                    ReviewDiffFunctions.RevealSpaceAboveFirstLine(view);
                spaceAboveFirstLine = first.TextTop - first.Top;
            }

            Redraw();
        };

        ReviewDiffFunctions.OnReviewDiffChanged(view, Redraw);
    }
}
