/*
 * Debounces saving of the current review diff. Each Schedule call on the UI thread records the
 * solution directory and restarts a 300 ms background-priority timer, so a burst of calls ends in
 * one save when the timer finally fires. Save captures ReviewDiff.Instance as file diffs and
 * passes the previous save task along to SaveReviewDiffAsync. Flush runs a pending save at once
 * and blocks until the latest save task finishes. Cancel drops a pending save without running it.
 */
using System.Collections.Immutable;
using System.Windows.Threading;
using CSharpLogger;
using Microsoft.VisualStudio.Shell;

namespace DorbeFen;

public static class ReviewDiffAutoSave
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(300);
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Starts completed so Flush can await it even before any save has run.
    /// </summary>
    private static Task _saveTask = Task.CompletedTask;
    /// <summary>
    /// Captured when the save is scheduled, not when it runs.
    /// </summary>
    private static string _solutionDirectory = "";

    public static void Schedule()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
        _timer ??= CreateTimer();
        // Stop then Start restarts the interval. A call made 200 ms after the previous one pushes
        // the save out to 300 ms from the new call.
        _timer.Stop();
        _timer.Start();
    }

    public static void Flush()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // An enabled timer means a save is still pending. Tick stops the timer before saving, so
        // Flush never saves the same change twice.
        if (_timer?.IsEnabled == true)
        {
            _timer.Stop();
            Save();
        }

        // Blocks the UI thread until the last save task completes, including one that was already
        // running.
        ThreadHelper.JoinableTaskFactory.Run(async () => await _saveTask);
    }

    public static void Cancel()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _timer?.Stop();
    }

    private static DispatcherTimer CreateTimer()
    {
        var result = new DispatcherTimer(DispatcherPriority.Background) { Interval = Delay };
        result.Tick += (_, _) =>
                       {
                           // DispatcherTimer repeats, so it is stopped here to fire once per
                           // Schedule.
                           result.Stop();
                           Save();
                       };
        return result;
    }

    private static void Save()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // With no solution directory there is nowhere to save, so nothing is written.
        if (string.IsNullOrWhiteSpace(_solutionDirectory)) return;
        try
        {
            using (new LogTaskPerformance("ReviewDiff.CaptureSaveSnapshot")) _saveTask = ReviewDiffFunctions.SaveReviewDiffAsync(ReviewDiff.Instance.AsFileTextDiffs(_solutionDirectory).ToImmutableList(), _solutionDirectory, _saveTask);
        }
        catch (Exception e)
        {
            // If capture throws, _saveTask keeps the previous task and the error is only logged.
            LoggerFunctions.LogError("Failed to capture the review diff. solutionDirectory=" + _solutionDirectory.Quoted(), e);
        }
    }
}
