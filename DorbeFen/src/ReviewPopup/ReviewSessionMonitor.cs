using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace DorbeFen.ReviewPopup
{
    /// <summary>
    /// Keeps one review presentation synchronized with the current solution state.
    /// </summary>
    public sealed class ReviewSessionMonitor : IDisposable
    {
        /// <summary>
        /// Creates a synchronization controller for a single review presentation.
        /// </summary>
        public ReviewSessionMonitor(ReviewSession session)
        {
            // Events are wired before the first refresh, so a failure in RefreshNow must unwind
            // them through Dispose before the exception propagates.
            ThreadHelper.ThrowIfNotOnUIThread();
            _session = session;
            // Background priority with a 150 ms interval lets bursts of buffer edits, window
            // activations and review swaps collapse into one refresh.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _timer.Tick += HandleTick;
            _windowEvents = VisualStudio.GetGlobalService<DTE>(typeof(DTE)).Events.WindowEvents;
            _windowEvents.WindowActivated += HandleWindowActivated;
            ReviewDiff.ReviewDiffInstanceChanged += ScheduleReviewRefresh;
            try
            {
                RefreshNow();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reloads all review files synchronously and invokes change handlers once when anything actually changed.
        /// </summary>
        public void RefreshNow()
        {
            // If refresh is triggered by this instance manually, then refresh all files, since it may be triggered not by the document alteration event.
            _refreshAllFiles = true;
            RefreshPendingFiles();
        }

        /// <summary>
        /// Applies buffers changed since the previous refresh without rebuilding unrelated review entries and view models.
        /// UI-thread only.
        /// </summary>
        private void RefreshPendingFiles()
        {
            // The performance log is labelled RefreshNow even when the timer tick drives this
            // method.
            using var logPerformance = new CSharpLogger.LogTaskPerformance(nameof(ReviewSessionMonitor) + "." + nameof(RefreshNow));
            ThreadHelper.ThrowIfNotOnUIThread();
            // A tick or a marshalled Schedule can still arrive after Dispose; in that case nothing
            // is refreshed or published.
            if (_disposed)
            {
                return;
            }
            // Stopping here covers a direct RefreshNow call, so an already armed tick does not
            // repeat the same work.
            _timer.Stop();
            var review = ReviewDiff.Instance;
            // Subscriptions only change when the tracked buffer set can change: a full refresh or
            // a different ReviewDiff instance.
            if (_refreshAllFiles || !ReferenceEquals(_review, review))
            {
                UpdateBufferSubscriptions();
            }
            var solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
            // The incremental path diffs against the previous _review and only the buffers
            // collected since the last refresh; a rename or manual refresh rebuilds everything.
            var files = _refreshAllFiles
                ? ReviewSessionFunctions.GetReviewedFiles(review, solutionDirectory)
                : ReviewSessionFunctions.UpdateReviewedFiles(_session.Files, _changedBuffers, _review, review, solutionDirectory);
            var activeFilePath = VisualStudio.GetActiveDocumentPath(VisualStudio.GetGlobalService<DTE>(typeof(DTE)));
            // The activation flag is read and cleared before publishing, so one window activation
            // raises ActiveFileActivated at most once.
            var activeDocumentActivated = _activeDocumentActivated;
            _activeDocumentActivated = false;
            _refreshAllFiles = false;
            // State is committed before UpdateFiles, so handlers that re-enter Schedule start from
            // a clean pending set.
            _review = review;
            _changedBuffers.Clear();
            using (new CSharpLogger.LogTaskPerformance($"{nameof(ReviewSession)}.PublishSnapshot (includes view-model refresh)"))
            {
                _session.UpdateFiles(files, activeFilePath, activeDocumentActivated);
            }
        }

        /// <summary>
        /// Defers the refresh until pending document mutations are observable.
        /// Must be called after the review session has changed.
        /// </summary>
        private void ScheduleReviewRefresh(ReviewDiff previousReview, ReviewDiff review) =>
            Schedule();

        /// <summary>
        /// Defers the refresh until pending document mutations are observable.
        /// Must be called after the review session or a current buffer has changed.
        /// </summary>
        private void Schedule(ITextBuffer changedBuffer = null)
        {
            if (_disposed)
            {
                return;
            }
            // Off the UI thread the call is reposted to the main thread and retried; the timer and
            // the hash sets are only touched on the UI thread.
            if (!_timer.Dispatcher.CheckAccess()) // Async external diff session can be triggered from other thread, then continue here in main thread.
            {
                VsTaskLibraryHelper.FileAndForget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    Schedule(changedBuffer);
                }), "CalsaLia/ReviewToolWindow/Refresh");
                return;
            }
            if (changedBuffer is not null)
            {
                _changedBuffers.Add(changedBuffer);
            }
            // Stop then Start restarts the interval, so each new event pushes the refresh another
            // 150 ms out.
            _timer.Stop();
            _timer.Start();
        }

        private void HandleTick(object sender, EventArgs args)
        {
            try
            {
                // Exceptions are logged instead of rethrown, because a throw from a dispatcher
                // timer tick would escape into the dispatcher.
                RefreshPendingFiles();
            }
            catch (Exception ex)
            {
                CSharpLogger.LoggerFunctions.LogError($"Failed to refresh the files under review tool window", ex);
            }
        }

        private void HandleWindowActivated(Window gotFocus, Window lostFocus)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A null gotFocus or a non-document window clears the flag, so only activating a
            // document window asks the list to follow it.
            _activeDocumentActivated = gotFocus?.Type == vsWindowType.vsWindowTypeDocument;
            Schedule();
        }

        private void HandleBufferChanged(object sender, TextContentChangedEventArgs args) =>
            Schedule(args.After.TextBuffer);

        private void HandleFileAction(object sender, TextDocumentFileActionEventArgs args)
        {
            // A rename changes the path of an entry, which the per-buffer incremental update does
            // not cover, so a full rebuild is forced.
            if ((args.FileActionType & FileActionTypes.DocumentRenamed) != 0)
            {
                _refreshAllFiles = true;
                Schedule();
            }
            else
            {
                Schedule(Objects.VerifyType<ITextDocument>(sender).TextBuffer);
            }
        }

        /// <summary>
        /// Reads ReviewDiff.Instance directly; subscriptions follow the current review, not the
        /// _review field of the last refresh.
        /// </summary>
        private void UpdateBufferSubscriptions()
        {
            var current = ReviewDiff.Instance.TrackingDiffsByBuffer
                .Select(fileDiffs => fileDiffs.Key)
                .ToImmutableHashSet();
            // ToArray snapshots the stale entries because the set is modified inside the loop.
            foreach (var buffer in _buffers.Where(buffer => !current.Contains(buffer)).ToArray())
            {
                buffer.ChangedLowPriority -= HandleBufferChanged;
                _buffers.Remove(buffer);
            }
            foreach (var buffer in current)
            {
                // HashSet.Add returns false for buffers already tracked, which prevents attaching
                // the same handler twice.
                if (_buffers.Add(buffer))
                {
                    buffer.ChangedLowPriority += HandleBufferChanged;
                }
            }
            // Buffers without an ITextDocument property still get change events but no rename or
            // save notifications.
            var documents = current
                .Select(buffer => buffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument), out var document) ? document : null)
                .Where(document => document is not null)
                .ToImmutableHashSet();
            foreach (var document in _documents.Where(document => !documents.Contains(document)).ToArray())
            {
                document.FileActionOccurred -= HandleFileAction;
                _documents.Remove(document);
            }
            foreach (var document in documents)
            {
                if (_documents.Add(document))
                {
                    document.FileActionOccurred += HandleFileAction;
                }
            }
        }

        /// <summary>
        /// Unsubscribes from editor events and retains only the final review snapshot.
        /// </summary>
        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _timer.Stop();
            _timer.Tick -= HandleTick;
            ReviewDiff.ReviewDiffInstanceChanged -= ScheduleReviewRefresh;
            foreach (var buffer in _buffers)
            {
                buffer.ChangedLowPriority -= HandleBufferChanged;
            }
            foreach (var document in _documents)
            {
                document.FileActionOccurred -= HandleFileAction;
            }
            _buffers.Clear();
            _documents.Clear();
            _changedBuffers.Clear();
            _review = ReviewDiff.Empty;
            // The DTE events object may already be released during shutdown; COM failures on
            // unsubscribe are ignored so Dispose finishes.
            try
            {
                _windowEvents.WindowActivated -= HandleWindowActivated;
            }
            catch (COMException)
            {
            }
            catch (InvalidComObjectException)
            {
            }
        }

        private readonly ReviewSession _session;

        /// <summary>
        /// Coalesces closely following editor buffer events into a single view-model
        /// <para>snapshot rebuild.</para>
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly WindowEvents _windowEvents;

        private readonly HashSet<ITextBuffer> _buffers = new();
        private readonly HashSet<ITextDocument> _documents = new();
        private readonly HashSet<ITextBuffer> _changedBuffers = new();

        private ReviewDiff _review = ReviewDiff.Empty;
        private bool _refreshAllFiles;
        private bool _disposed;

        private bool _activeDocumentActivated;
    }
}
