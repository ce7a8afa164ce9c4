/*
 * Contract for computing the diffs between an old and a new text.
 */
using System.Collections.Immutable;

namespace DorbeFen;

public interface ITextDiffProvider
{
    ImmutableList<ITextDiff> GetDiffs(string oldText, string newText);
}
