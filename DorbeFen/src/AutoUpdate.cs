namespace DorbeFen;

/// <summary>
/// The state of the update check, and its one info bar in the main window. Used on the UI thread,
/// except HandledCloseAllRequest.
/// </summary>
public static class AutoUpdate
{
    public static bool IsManualCheckRequested { get; set; }
    public static bool IsCheckRunning { get; set; }
    public static string LastCheckError { get; set; }
    public static Version OfferedVersion { get; set; }
    public static FileWatcher CloseAllRequestWatcher { get; set; }

    /// <summary>
    /// A field, because it is exchanged with Interlocked on the watcher's thread.
    /// </summary>
    public static string HandledCloseAllRequest;

    private static IVsInfoBarUIElement? _bar;

    /// <summary>
    /// Replaces the bar that is shown, if any.
    /// </summary>
    public static void ShowBar(string message, params InfoBarAction[] actions)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowBar));
        CloseBar();
        var shell = VisualStudio.GetGlobalService<IVsShell>(typeof(SVsShell));
        ErrorHandler.ThrowOnFailure(shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out var host));
        var model = new InfoBarModel(
            message,
            actions.Select(action => action.IsHyperlink
                ? (IVsInfoBarActionItem)new InfoBarHyperlink(action.Text, action)
                : new InfoBarButton(action.Text, action)),
            isCloseButtonVisible: true);
        _bar = VisualStudio.GetGlobalService<IVsInfoBarUIFactory>(typeof(SVsInfoBarUIFactory)).CreateInfoBar(model);
        _bar.Advise(new InfoBarEvents(), out _);
        ((IVsInfoBarHost)host).AddInfoBar(_bar);
    }

    public static void CloseBar()
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseBar));
        _bar?.Close();
        _bar = null;
    }

    private sealed class InfoBarEvents : IVsInfoBarUIEvents
    {
        public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            if (_bar == infoBarUIElement) _bar = null;
        }

        public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            ((InfoBarAction)actionItem.ActionContext).Execute(infoBarUIElement);
        }
    }
}

/// <param name="Url">The page that lists the release's changes.</param>
/// <param name="VsixSha256">The SHA-256 of the .vsix as hex.</param>
public record ExtensionRelease(string Tag, Version Version, string Url, string VsixUrl, string VsixSha256);

/// <param name="IsHyperlink">Shown as a link instead of a button, for the secondary choices.</param>
public record InfoBarAction(string Text, Action<IVsInfoBarUIElement> Execute, bool IsHyperlink = false);
