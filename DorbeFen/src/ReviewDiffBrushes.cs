/*
 * Shared translucent brushes, created once, for added and removed line backgrounds, plus the
 * opacity used for removed text.
 */
using System.Windows.Media;

namespace DorbeFen;

//Colors to use in the diff
public static class ReviewDiffBrushes
{
    public static Brush AddedBackground { get; } = new SolidColorBrush(Color.FromArgb(46, 96, 169, 133));
    public static Brush RemovedBackground { get; } = new SolidColorBrush(Color.FromArgb(31, 169, 96, 108));

    public const double RemovedTextOpacity = 0.5;
}
