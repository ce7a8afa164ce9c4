using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.Shell.Interop;
using CSharpLogger;
using System.Windows;

using System.Windows.Markup;

using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Media;


using System.ComponentModel.Design;

using Microsoft.VisualStudio.Text;

using System.Collections.Immutable;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using System.Windows.Threading;

namespace DorbeFen
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </summary>
    /// <remarks>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(DorbeFenPackage.PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideOptionPage(typeof(GeneralOptions), "CalsaLia", "General", 0, 0, true)]
    [ProvideProfile(typeof(TextShortcutSettings), "CalsaLia", "TextShortcuts", 110, 111, false, GroupName = "CalsaLia", GroupResourceID = 110)]

    [ProvideToolWindow(typeof(TextShortcutToolWindow))]
    [ProvideToolWindow(typeof(ReviewToolWindow),
       Style = VsDockStyle.Tabbed,
       Window = EnvDTE.Constants.vsWindowKindSolutionExplorer,
       Width = 300, Height = 600)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class DorbeFenPackage : AsyncPackage
    {
        public const string PackageGuidString = "e7292256-6164-461f-8c07-3442ee4dd9eb";
        public static Guid PackageGuid => new Guid(PackageGuidString);

        public static readonly Guid CommandSet = new Guid("d5616c72-e1e4-43ec-80ad-2295bce3ec4d");

        /// <summary>
        /// Loaded once during static initialization, not on each read.
        /// </summary>
        public static ResourceDictionary CollapsedTabPanelStyle = Wpf.GetWpfResourceDictionary("CollapsedTabPanelStyle.xaml");

        private CancellationTokenSource _agenticPipeCancellation;
        private MainWindowLayoutMonitor _layoutMonitor;

        public static Window MainWindow => Application.Current.MainWindow;

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to monitor for initialization cancellation, which can occur when VS is shutting down.</param>
        /// <param name="progress">A provider for progress updates.</param>
        /// <returns>A task representing the async work of package initialization, or an already completed task if there is none. Do not return null from this method.</returns>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Fetched once and captured by the zen mode command and the layout monitor, so both
            // see the same options instance.
            GeneralOptions options = (GeneralOptions)GetDialogPage(typeof(GeneralOptions));
            Logger.Instance.WithDestination(new OutputPaneDestination(PackageGuid, "CalsaLia"));
            this.HandleOptionChanged(options);
            options.OptionsApplied += changed => this.HandleOptionChanged(changed);
            TextShortcutConfig.Instance = new(VisualStudio.GetUserSetting(TextShortcutSettings.CollectionPath, TextShortcutSettings.PropertyName).ParseTextShortcuts().ToImmutableDictionary());
            AutoUpdateFunctions.ListenForCloseAllRequests();

            OleMenuCommandService commandService = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Command ids must match those declared in the menu resource under this command set; a
            // mismatch leaves the menu item without a handler.
            void AddCommand(int commandId, Action execute) => VisualStudio.AddMenuCommand(commandService, commandId, execute, CommandSet);

            AddCommand(PackageIds.GoToRazorCss, () => GoToRazorCssFunctions.ExecuteGoToRazorCssFileCommand(this));
            AddCommand(PackageIds.GoToImportsFile, () => DorbeFenPackageFunctions.GoToImportsFile(this));
            AddCommand(PackageIds.ToggleZenMode, () => DorbeFenPackageFunctions.ToggleZenMode(this, options));
            AddCommand(PackageIds.GoToFunctionFile, () => GoToFunctionFileFunctions.ExecuteGoToFunctionFileCommand(this));
            AddCommand(PackageIds.TextShortcutToolWindow, () =>
            {
                IVsWindowFrame frame = FindToolWindow(typeof(TextShortcutToolWindow), 0, true)?.Frame as IVsWindowFrame;
                if (frame != null)
                {
                    ErrorHandler.ThrowOnFailure(frame.Show());
                }
            });
            AddCommand(PackageIds.GeneralOptions, () => ShowOptionPage(typeof(GeneralOptions)));
            // DisposalToken cancels an update check that is still running when the package is
            // disposed.
            AddCommand(PackageIds.CheckForUpdates, () => AutoUpdateFunctions.CheckForUpdates(DisposalToken));
            AddCommand(PackageIds.ReloadCurrentProject, () => ReloadCurrentProjectFunctions.ExecuteReloadCurrentProjectCommand(this));
            AddCommand(PackageIds.ShowReviewToolWindow, () => ReviewToolWindowFunctions.ShowReviewToolWindow(this));
            AddCommand(PackageIds.UndoDiffsInCaretRange, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.UndoDiffs(ReviewDiffBarsFunctions.GetCaretDiffs(textView));
            });
            AddCommand(PackageIds.KeepDiffsInCaretRange, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.KeepDiffs(ReviewDiffBarsFunctions.GetCaretDiffs(textView));
            });
            AddCommand(PackageIds.UndoReviewFile, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.UndoDiffs(ReviewDiffBarsFunctions.GetReviewDiffs(textView));
            });
            AddCommand(PackageIds.KeepReviewFile, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.KeepReviewFile(textView);
            });
            AddCommand(PackageIds.GoToNextReviewDiff, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.GoToReviewDiff(textView, ReviewDiffDirection.Next);
            });
            AddCommand(PackageIds.GoToPreviousReviewDiff, () =>
            {
                IWpfTextView textView = VisualStudio.GetActiveWpfTextView();
                if (textView == null) return;
                ReviewDiffFunctions.GoToReviewDiff(textView, ReviewDiffDirection.Previous);
            });

            _layoutMonitor = new MainWindowLayoutMonitor(MainWindow, options);
            // Each review decoration change only schedules a save, so a burst of changes can be
            // written together.
            ReviewDiff.ReviewDiffInstanceChanged += (_, __) => ReviewDiffAutoSave.Schedule();
            VisualStudio.RegisterSolutionOpenedHandler((s, e) => ReviewDiffFunctions.OpenSolutionReviewDiff());
            // Registered before the close handler for review diffs so pending changes are flushed
            // while the solution's review state still exists, assuming handlers run in
            // registration order.
            VisualStudio.RegisterSolutionClosedHandler((s, e) => ReviewDiffAutoSave.Flush());
            VisualStudio.RegisterSolutionClosedHandler((s, e) => ReviewDiffFunctions.CloseSolutionReviewDiff());
            VisualStudio.RegisterSolutionOpenedHandler((s, e) => StartSolutionAgenticPipe());
            VisualStudio.RegisterSolutionClosedHandler((s, e) => StopSolutionAgenticPipe());
            // Runs in the background without being awaited so initialization can finish; it stops
            // when DisposalToken is cancelled.
            _ = JoinableTaskFactory.RunAsync(() => AutoUpdateFunctions.CheckForUpdatesPeriodicallyAsync(DisposalToken));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _layoutMonitor?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void StartSolutionAgenticPipe()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(StartSolutionAgenticPipe));

            // Any pipe left from a previous solution is cancelled first, so at most one pipe task
            // runs at a time.
            StopSolutionAgenticPipe();

            string solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();
            // Without a solution directory there is nothing to attach a pipe to, so none is
            // started.
            if (Strings.IsNullOrWhiteSpace(solutionDirectory))
            {
                return;
            }

            // Linked to DisposalToken so the pipe also stops when the package is disposed, not
            // only when the solution closes.
            _agenticPipeCancellation = CancellationTokenSource.CreateLinkedTokenSource(DisposalToken);
            CancellationToken cancellationToken = _agenticPipeCancellation.Token;

            // Fire-and-forget: failures are reported under this name instead of surfacing to the
            // caller.
            JoinableTaskFactory.RunAsync(() => 
                AgenticPipeFunctions.StartAgenticPipe(solutionDirectory, cancellationToken))
                .FileAndForget("CalsaLia/AgenticPipe");
        }

        private void StopSolutionAgenticPipe()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(StopSolutionAgenticPipe));

            // Cancel is called before Dispose so the running pipe sees the cancellation. The field
            // is then cleared so a repeated stop does nothing.
            _agenticPipeCancellation?.Cancel();
            _agenticPipeCancellation?.Dispose();
            _agenticPipeCancellation = null;
        }
    }

    internal sealed class MainWindowLayoutMonitor : IDisposable
    {
        private readonly Window _window;
        private readonly GeneralOptions _options;
        private readonly DispatcherTimer _timer;

        public MainWindowLayoutMonitor(Window window, GeneralOptions options)
        {
            _window = window;
            _options = options;
            _timer = new DispatcherTimer(DispatcherPriority.ContextIdle)
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _timer.Tick += HandleTick;
            _window.LayoutUpdated += HandleLayoutUpdated;
        }

        /// <summary>
        /// Debounce: each layout pass restarts the timer, so the handler runs only after 300 ms
        /// with no further layout updates.
        /// </summary>
        private void HandleLayoutUpdated(object sender, EventArgs args)
        {
            _timer.Stop();
            _timer.Start();
        }

        private void HandleTick(object sender, EventArgs args)
        {
            // Stopped first so a single quiet period triggers one update, not a repeating tick.
            _timer.Stop();
            try
            {
                DorbeFenPackageFunctions.HandleMainWindowLayoutChanged(_window, _options);
            }
            catch (Exception exception)
            {
                LoggerFunctions.LogError("Failed to update editor appearance", exception);
            }
        }

        public void Dispose()
        {
            // Unhooks from the main window, which outlives this object; otherwise the window would
            // keep it alive and keep raising ticks.
            _window.LayoutUpdated -= HandleLayoutUpdated;
            _timer.Stop();
            _timer.Tick -= HandleTick;
        }
    }
}
