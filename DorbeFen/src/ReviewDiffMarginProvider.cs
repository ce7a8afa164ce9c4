/*
 * Adds the review diff margin to the vertical scrollbar container of document text views, ordered
 * before the overview change-tracking margin.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace DorbeFen
{
  /// <summary>
  /// Provides the review diff margin of the vertical scrollbar.
  /// </summary>
  [Export(typeof(IWpfTextViewMarginProvider))]
  [Name(ReviewDiffMargin.MarginName)]
  [MarginContainer(PredefinedMarginNames.VerticalScrollBar)]
  [Order(Before = PredefinedMarginNames.OverviewChangeTracking)]
  [ContentType("text")]
  [TextViewRole(PredefinedTextViewRoles.Document)]
  public sealed class ReviewDiffMarginProvider : IWpfTextViewMarginProvider
  {
    /// <summary>
    /// Imported through MEF and handed to each margin it creates.
    /// </summary>
    [Import]
    IOutliningManagerService OutliningManagerService { get; set; }

    /// <summary>
    /// Returns null, and so creates no margin, when the container isn't an IVerticalScrollBar.
    /// </summary>
    public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin containerMargin) =>
      containerMargin is IVerticalScrollBar scrollBar
        ? new ReviewDiffMargin(host.TextView, scrollBar, OutliningManagerService) : null;
  }
}
