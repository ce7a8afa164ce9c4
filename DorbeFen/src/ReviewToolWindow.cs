/*
 * Hosts the files-under-review view in a Visual Studio tool window pane. The constructor builds a
 * ReviewPopupViewModel from the current review diff and the saved settings, binds it to the view,
 * and ties the ReviewSessionMonitor's lifetime to the view being loaded and visible. Initialize
 * registers next/previous location commands that refresh the session before they navigate. Changes
 * to view mode and font size are saved as user settings. Dispose stops monitoring and detaches the
 * pane's handlers from the view model.
 */
namespace DorbeFen;

using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.VisualStudio.Shell;
using DorbeFen.ReviewPopup;
using Message = System.Windows.Forms.Message;

[Guid("c24bfb8e-f6a8-4be5-a1d4-468da50a7b79")]
public sealed class ReviewToolWindow : ToolWindowPane
{
    /// <summary>
    /// Non-null exactly while monitoring runs; only StartMonitoring and StopMonitoring assign it.
    /// </summary>
    private ReviewSessionMonitor _monitor;
    /// <summary>
    /// Once set, StartMonitoring refuses to run, so a late Loaded or visibility event cannot
    /// restart monitoring after disposal.
    /// </summary>
    private bool _disposed;

    public ReviewToolWindowView View { get; }

    public ReviewPopupViewModel ViewModel { get; }

    public ReviewToolWindow()
        : base(null)
    {
        // The WPF view and the view model are created here, so construction must happen on the UI
        // thread.
        ThreadHelper.ThrowIfNotOnUIThread();

        Caption = "Files under review";

        ViewModel = new(ReviewSessionFunctions.ToReviewSession(ReviewDiff.Instance), ReviewToolWindowSettings.GetViewMode())
        {
            FontSize = ReviewToolWindowSettings.GetFontSize()
        };

        ViewModel.ReturnToEditorRequested += VisualStudio.FocusActiveTextEditor;
        ViewModel.PropertyChanged += HandleViewModelPropertyChanged;

        View = new() { DataContext = ViewModel };
        Content = View;

        View.Loaded += (_, _) => StartMonitoring();
        View.Unloaded += (_, _) => StopMonitoring();
        // Hiding the window while it stays loaded also stops the monitor. Repeated starts are
        // harmless because StartMonitoring returns when a monitor already exists.
        View.IsVisibleChanged += (_, _) =>
        {
            if (View.IsVisible)
                StartMonitoring();
            else
                StopMonitoring();
        };
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Services from the pane are available only after base.Initialize, and the navigation
        // commands cannot work without the command service.
        ThreadHelper.ThrowIfNotOnUIThread();
        ((IMenuCommandService)GetService(typeof(IMenuCommandService))
            ?? throw new InvalidOperationException("The review pane's command service is unavailable.")).AddReviewLocationCommands(ViewModel, RefreshSession);
    }

    protected override bool PreProcessMessage(ref Message message)
    {
        // WParam is read as a virtual-key code and mapped to a WPF Key. Returning true consumes
        // the message, so the shell does not also act on a font-size shortcut.
        if (message.Msg == 0x100 && View.IsKeyboardFocusWithin)
        {
            int virtualKey = message.WParam.ToInt32();

            if (View.TryChangeFontSize(KeyInterop.KeyFromVirtualKey(virtualKey), Keyboard.Modifiers))
                return true;
        }

        return base.PreProcessMessage(ref message);
    }

    public void RefreshSession()
    {
        ThreadHelper.ThrowIfNotOnUIThread();

        // A running monitor refreshes itself; otherwise the session is loaded once and monitoring
        // is started if possible.
        if (_monitor is { } monitor)
            monitor.RefreshNow();
        else
        {
            ReviewSessionFunctions.RefreshFromReview(ViewModel.Session);
            StartMonitoring();
        }
    }

    private void StartMonitoring()
    {
        // Monitoring runs only for a live, loaded and visible view, and at most one monitor exists
        // at a time.
        if (_disposed || _monitor is not null || !View.IsLoaded || !View.IsVisible)
            return;

        try
        {
            // If construction throws, the error is logged and _monitor stays null, so a later
            // load, visibility change or RefreshSession can try again.
            _monitor = new(ViewModel.Session);
        }
        catch (Exception e)
        {
            CSharpLogger.LoggerFunctions.LogError("Failed to start the files under review tool window", e);
        }
    }

    private void StopMonitoring()
    {
        _monitor?.Dispose();
        // Cleared after disposal so the next StartMonitoring builds a fresh monitor.
        _monitor = null;
    }

    private void HandleViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ReviewPopupViewModel.ViewMode))
            ReviewToolWindowSettings.SaveViewMode(ViewModel.ViewMode);
        else if (args.PropertyName == nameof(ReviewPopupViewModel.FontSize))
            ReviewToolWindowSettings.SaveFontSize(ViewModel.FontSize);
    }

    private void DetachViewModel()
    {
        ViewModel.ReturnToEditorRequested -= VisualStudio.FocusActiveTextEditor;
        ViewModel.PropertyChanged -= HandleViewModelPropertyChanged;
        ViewModel.Detach();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // Set first so the events raised while tearing down cannot start a new monitor.
            _disposed = true;
            StopMonitoring();
            DetachViewModel();
            // Clearing DataContext releases the view's bindings to the detached view model.
            View.DataContext = null;
        }

        base.Dispose(disposing);
    }
}
