/*
 * A TextBlock that rebuilds its inlines whenever SourceText or HighlightedIndices changes. It
 * splits the text into runs of consecutive characters that share one highlight state, and
 * highlighted runs get HighlightForeground and semi-bold weight. HighlightForeground is a plain
 * property, so changing it alone does not restyle runs already built.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorbeFen.Controls;

public class HighlightedTextBlock : TextBlock
{
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.Register(nameof(SourceText), typeof(string), typeof(HighlightedTextBlock),
            new PropertyMetadata("", Rebuild));

    public string SourceText
    {
        get => (string)GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value);
    }

    public static readonly DependencyProperty HighlightedIndicesProperty =
        DependencyProperty.Register(nameof(HighlightedIndices), typeof(IEnumerable<int>), typeof(HighlightedTextBlock),
            new PropertyMetadata(null, Rebuild));

    public IEnumerable<int>? HighlightedIndices
    {
        get => (IEnumerable<int>?)GetValue(HighlightedIndicesProperty);
        set => SetValue(HighlightedIndicesProperty, value);
    }

    public Brush HighlightForeground { get; set; } = Brushes.Gold;

    private static void Rebuild(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var textBlock = (HighlightedTextBlock)sender;
        var text = textBlock.SourceText ?? "";
        // A set gives constant-time lookups and collapses duplicate indices. Null means nothing is
        // highlighted, and indices at or past the text length are never queried, so they have no
        // effect.
        var highlighted = new HashSet<int>(textBlock.HighlightedIndices ?? []);

        // Clearing first makes each rebuild replace the runs instead of appending to the old ones.
        textBlock.Inlines.Clear();

        var pos = 0;

        while (pos < text.Length)
        {
            var isHighlighted = highlighted.Contains(pos);
            var end = pos;

            // Extends the run while the highlight state stays the same; for example, "abcd" with
            // indices {1,2} gives runs "a", "bc" (highlighted) and "d".
            while (end < text.Length && highlighted.Contains(end) == isHighlighted)
            {
                end++;
            }

            var run = new Run(text.Substring(pos, end - pos));

            if (isHighlighted)
            {
                run.Foreground = textBlock.HighlightForeground;
                run.FontWeight = FontWeights.SemiBold;
            }

            textBlock.Inlines.Add(run);

            pos = end;
        }
    }
}
