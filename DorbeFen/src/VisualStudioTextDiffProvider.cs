/*
 * Exposes ReviewDiffFunctions.GetTextDiffs through ITextDiffProvider as one shared instance.
 */
using System.Collections.Immutable;

namespace DorbeFen;

public sealed class VisualStudioTextDiffProvider : ITextDiffProvider
{
    public static VisualStudioTextDiffProvider Instance { get; } = new();

    public ImmutableList<ITextDiff> GetDiffs(string oldText, string newText) => ReviewDiffFunctions.GetTextDiffs(oldText, newText);
}
