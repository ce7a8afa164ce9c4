using System.Collections.Immutable;
using CSharpLogger;
using Microsoft.VisualStudio.Text;

namespace DorbeFen;

/// <summary>
/// Diff between the "whole files as they would be if saved" state and the "whole files on disk" state.
/// An updated instance is constructed, rather than trying to update one on-the-fly, so that any logged errors don't cause the diff to become out-of-sync.
/// </summary>
public class ReviewDiff
{
    /// <summary>
    /// Both caches are safe to fill once because the lists they derive from are immutable.
    /// </summary>
    private ILookup<ITextBuffer, ITrackingDiff>? _trackingDiffsByBuffer;
    private int? _fileCount;

    public ImmutableList<ITrackingDiff> TrackingDiffs { get; }
    public ImmutableList<FileTextDiff> FileDiffs { get; }

    public ReviewDiff(ImmutableList<ITrackingDiff> trackingDiffs, ImmutableList<FileTextDiff> fileDiffs)
    {
        TrackingDiffs = trackingDiffs;
        FileDiffs = fileDiffs;
    }

    public ILookup<ITextBuffer, ITrackingDiff> TrackingDiffsByBuffer => _trackingDiffsByBuffer ??= TrackingDiffs.ToLookup(diff => diff.GetTextBuffer());

    /// <summary>
    /// Buffers plus distinct paths ignoring case; e.g. two tracked buffers and file diffs for
    /// "a.cs" and "A.cs" give 3.
    /// </summary>
    public int FileCount => _fileCount ??= TrackingDiffsByBuffer.Count + FileDiffs.Select(diff => diff.File).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    public static ReviewDiff Empty { get; } = new(ImmutableList.Create<ITrackingDiff>(), ImmutableList.Create<FileTextDiff>());

    /// <summary>
    /// Raised by <see cref="SetInstance"/> after changing <see cref="Instance"/>, with the old and the new instance.
    /// </summary>
    public static event Action<ReviewDiff, ReviewDiff>? ReviewDiffInstanceChanged;

    public static ReviewDiff Instance { get; private set; } = Empty;

    public static void SetInstance(ReviewDiff newInstance)
    {
        using var _ = new LogTaskPerformance(nameof(ReviewDiff) + "." + nameof(SetInstance) + " (includes subscribers)");
        // Reference equality: an identical new instance raises no event.
        if (newInstance == Instance) return;
        // Verified before the swap, so a throw here leaves the old instance and subscribers
        // unnotified.
        ReviewDiffFunctions.VerifyNoFileIsTrackedAndUntracked(newInstance, VisualStudio.GetSolutionDirectoryOrEmpty());
        var oldInstance = Instance;
        Instance = newInstance;
        ReviewDiffInstanceChanged?.Invoke(oldInstance, newInstance);
    }

    public static void RemoveInstanceDiffs(IEnumerable<ITrackingDiff> resolvedDiffs) =>
        SetInstance(ReviewDiffFunctions.RemoveTrackingDiffs(Instance, resolvedDiffs));

    public static void RemoveInstanceFiles(IEnumerable<string> files) =>
        SetInstance(ReviewDiffFunctions.RemoveFiles(Instance, files, VisualStudio.GetSolutionDirectoryOrEmpty()));

    public static void TrackInstanceFile(ITextBuffer buffer) => SetInstance(ReviewDiffFunctions.TrackFile(Instance, buffer, VisualStudio.GetSolutionDirectoryOrEmpty()));

    public static void UntrackInstanceFile(ITextBuffer buffer) => SetInstance(ReviewDiffFunctions.UntrackFile(Instance, buffer, VisualStudio.GetSolutionDirectoryOrEmpty()));
}
