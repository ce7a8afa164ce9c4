/*
 * Extension helpers that find review diffs at text lines and the caret, and build the WPF bars
 * drawn for them. GetNewTextSpan gives a diff's span in a snapshot, and AtLine, GetCaretDiff and
 * GetDiffBarTop build on it to pick and place bars. CreateDiffBar and CreateFileBar assemble
 * bordered horizontal rows of buttons through CreateBar, Button, IconButton and CreateButton. Each
 * button runs its action on left mouse down; navigation acts on the active text view, while undo
 * and keep act on the diffs captured for the bar.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace DorbeFen
{
  public static class ReviewDiffBarsFunctions
  {
    /// <summary>
    /// Added diffs use their added text span; any other diff uses the span of its removal in that
    /// snapshot.
    /// </summary>
    public static SnapshotSpan GetNewTextSpan(this ITrackingDiff diff, ITextSnapshot snapshot) =>
      diff is AddedTrackingDiff added ? added.AddedTextSpan.GetSpan(snapshot) :
        diff.GetRemoval(snapshot).Value.Span;

    // First diff shown at a line: a diff whose text or removal panel it contains.
    public static ITrackingDiff AtLine(this IEnumerable<ITrackingDiff> diffs, ITextSnapshotLine line) =>
      diffs.FirstOrDefault(diff =>
      {
        var span = diff.GetNewTextSpan(line.Snapshot);
        // A span starting after the line's end never matches. A non-empty span must end after the
        // line start: span [10,20) against a line starting at 20 fails, since 20 > 20 is false. An
        // empty span at 20 matches the line starting at 20.
        return span.Start <= line.End
          ? (!span.IsEmpty ? span.End > line.Start : span.Start >= line.Start)
          : false;
      });

    /// <summary>
    /// All review diffs tracked for the view's buffer, read from the shared ReviewDiff instance.
    /// </summary>
    public static IEnumerable<ITrackingDiff> GetReviewDiffs(this ITextView view) =>
      ReviewDiff.Instance.TrackingDiffsByBuffer[view.TextBuffer];

    /// <summary>
    /// Null when no diff is shown at the caret's line.
    /// </summary>
    public static ITrackingDiff GetCaretDiff(this ITextView view) =>
      view.GetReviewDiffs().AtLine(view.Caret.Position.BufferPosition.GetContainingLine());

    /// <summary>The diff of the caret, if there is one.</summary>
    public static IEnumerable<ITrackingDiff> GetCaretDiffs(this ITextView view) =>
      view.GetCaretDiff() is ITrackingDiff caretDiff
        ? new[] { caretDiff } : Array.Empty<ITrackingDiff>();

    /// <summary>
    /// Top of the diff's bar. Without a shown removal it is the text top of the diff's first
    /// line. With one, it is the line's bottom at the end of a non-empty last line and the
    /// line's top otherwise.
    /// </summary>
    public static double? GetDiffBarTop(this ITextView view, ITrackingDiff diff)
    {
      // The bar is placed from the start of the diff's span, on the formatted line containing it.
      var position = diff.GetNewTextSpan(view.TextSnapshot).Start;
      var line = view.TextViewLines.GetTextViewLineContainingBufferPosition(position);
      // Null when that line isn't formatted, which ReviewDiffBars uses to skip the bar.
      return line == null ? null : diff.GetShownRemoval(view.TextSnapshot) == null ? line.TextTop :
        position.IsEndOfNonEmptyLastLine() ? line.TextBottom : line.Top;
    }

    // Colors of the bars.
    static Brush Hex(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    static readonly Brush BarBackground = Hex("#2B2B2E");
    static readonly Brush BarBorder = Hex("#4A4A50");
    static readonly Brush TextForeground = Hex("#D0D0D0");
    static readonly Brush ShortcutForeground = Hex("#8F8F8F");
    static readonly Brush IconHover = Hex("#3E3E42");
    /// <summary>
    /// The eight-digit values carry an alpha component in #AARRGGBB form, so these brushes are
    /// translucent.
    /// </summary>
    static readonly Brush UndoHover = Hex("#61A9606C");
    static readonly Brush KeepBackground = Hex("#4D60A985");
    static readonly Brush KeepHover = Hex("#8060A985");

    // 10x10 chevrons of the diff bar navigation buttons.
    static readonly Geometry ChevronUp = Geometry.Parse("M 1.5,6.5 L 5,3 L 8.5,6.5");
    static readonly Geometry ChevronDown = Geometry.Parse("M 1.5,3.5 L 5,7 L 8.5,3.5");

    /// <summary>
    /// The chevrons navigate in whatever view is active, not necessarily the one holding this bar.
    /// Their tooltips always name the shortcuts, while withShortcuts controls only the shortcut
    /// text on Undo and Keep.
    /// </summary>
    public static FrameworkElement CreateDiffBar(this ITrackingDiff diff, bool withShortcuts) =>
      CreateBar(
        IconButton(ChevronUp, "Previous diff (Ctrl+H, P)",
          () => VisualStudio.GetActiveWpfTextView()?.GoToReviewDiff(ReviewDiffDirection.Previous)),
        IconButton(ChevronDown, "Next diff (Ctrl+H, N)",
          () => VisualStudio.GetActiveWpfTextView()?.GoToReviewDiff(ReviewDiffDirection.Next)), Separator(),
        Button("Undo", "Undo this diff", withShortcuts ? "Ctrl+H, U" : null, UndoHover,
          execute: () => ReviewDiffFunctions.UndoDiffs(new[] { diff })),
        Button("Keep", "Keep this diff", withShortcuts ? "Ctrl+H, K" : null, KeepHover, KeepBackground,
          execute: () => ReviewDiffFunctions.KeepDiffs(new[] { diff })));

    public static FrameworkElement CreateFileBar(this ITextBuffer buffer)
    {
      // Buffers with diffs and the number of files with diffs.
      var bufferFiles = ReviewDiff.Instance.TrackingDiffsByBuffer.Select(fileDiffs => fileDiffs.Key).ToList();
      var fileCount = ReviewDiff.Instance.FileCount;
      // Both buttons look up the buffer's diffs when clicked, not when the bar is built, so they
      // act on the diffs current at that moment.
      var buttons = new UIElement[]{
        Button("Undo file", "Undo all diffs in this file", "Ctrl+H, Shift+U", UndoHover,
          execute: () => ReviewDiffFunctions.UndoDiffs(ReviewDiff.Instance.TrackingDiffsByBuffer[buffer])),
        Button("Keep file", "Keep all diffs in this file", "Ctrl+H, Shift+K", KeepHover, KeepBackground,
          execute: () => ReviewDiffFunctions.KeepDiffs(ReviewDiff.Instance.TrackingDiffsByBuffer[buffer]))
      };
      // With a single file only the two buttons appear. Otherwise a separator and counter follow:
      // a buffer third in the map with 5 files shows "File 3 of 5  ›".
      return CreateBar(fileCount == 1 ? buttons : new[]{ buttons[0], buttons[1], Separator(),
        Button($"File {bufferFiles.IndexOf(buffer) + 1} of {fileCount}  ›", "Next file with diffs",
          execute: () => VisualStudio.GetActiveWpfTextView()?.GoToReviewFile(ReviewDiffDirection.Next))});
    }

    static Border CreateBar(params UIElement[] children)
    {
      var row = new StackPanel { Orientation = Orientation.Horizontal };
      // Buttons appear left to right in argument order.
      Array.ForEach(children, child => row.Children.Add(child));
      var result = new Border
      {
        Child = row,
        Background = BarBackground,
        BorderBrush = BarBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(2),
        Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.45 }
      };
      // Set as attached text properties on the border, so every TextBlock inside inherits the
      // font.
      TextElement.SetFontFamily(result, new FontFamily("Segoe UI"));
      TextElement.SetFontSize(result, 12);
      return result;
    }

    static Border Separator() => new Border
    {
      Width = 1,
      Background = BarBorder,
      Margin = new Thickness(3, 2, 3, 2)
    };

    static Border Button(string text, string command, string shortcut = null,
      Brush hover = null, Brush background = null, Action execute = null)
    {
      // The collection initializer adds the label string as the first inline run.
      var content = new TextBlock { Foreground = TextForeground, Inlines = { text } };
      if (shortcut != null)
        content.Inlines.Add(new Run("  " + shortcut) { Foreground = ShortcutForeground, FontSize = 11 });
      return CreateButton(content, command, hover, background, execute);
    }

    static Border IconButton(Geometry icon, string command, Action execute = null) =>
      CreateButton(new System.Windows.Shapes.Path
      {
        Data = icon,
        Width = 10,
        Height = 10,
        VerticalAlignment = VerticalAlignment.Center,
        Stroke = TextForeground,
        StrokeThickness = 1.3,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round
      }, command, execute: execute);

    // Bar buttons have rounded corners and show the command as a tooltip. While the mouse
    // is over them, the hover color is their background.
    static Border CreateButton(UIElement content, string command,
      Brush hover = null, Brush background = null, Action execute = null)
    {
      var result = new Border
      {
        Child = content,
        ToolTip = command,
        Background = background ?? Brushes.Transparent,
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 1),
        Cursor = Cursors.Hand
      };
      result.MouseEnter += (_, _) => result.Background = hover ?? IconHover;
      result.MouseLeave += (_, _) => result.Background = background ?? Brushes.Transparent;
      result.MouseLeftButtonDown += (_, e) =>
      {
        // Marking the event handled keeps the press from bubbling on to the text view beneath the
        // adornment.
        e.Handled = true;
        execute?.Invoke();
      };
      return result;
    }
  }
}
