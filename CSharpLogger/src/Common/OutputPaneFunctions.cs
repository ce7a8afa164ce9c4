/*
 * Writes lines to a Visual Studio Output window pane chosen by Guid, creating the pane on first
 * use and caching it in a concurrent dictionary shared by all callers. A cached pane is written
 * from any thread. Otherwise the call hops to the main thread, where pane lookup and creation must
 * run, and then calls itself again.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Concurrent;

namespace CSharpLogger.Common;

internal static class OutputPaneFunctions
{
    /// <summary>
    /// Written only on the UI thread in GetOrCreateOutputPane, but read from any thread in
    /// WriteToOutputPane.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, IVsOutputWindowPane> Panes = new();

    public static void WriteToOutputPane(this string message, Guid paneGuid, string paneName)
    {
        if (Panes.TryGetValue(paneGuid, out var outputPane))
        {
            // Each message becomes one line in the pane.
            outputPane.OutputStringThreadSafe(message + Environment.NewLine);
            return;
        }

        if (!ThreadHelper.CheckAccess())
        {
            // Fire and forget: the caller returns before the message is written, and FileAndForget
            // records a failure under the given name instead of throwing here.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                message.WriteToOutputPane(paneGuid, paneName);
            }).FileAndForget($"{nameof(CSharpLogger)}/{nameof(WriteToOutputPane)}");
            return;
        }
        
        var pane = GetOrCreateOutputPane(paneGuid, paneName);
        // Null means the output window service or the pane was unavailable, and the message is
        // dropped.
        pane?.OutputStringThreadSafe(message + Environment.NewLine);
    }
    
    private static IVsOutputWindowPane? GetOrCreateOutputPane(this Guid paneGuid, string paneName)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(GetOrCreateOutputPane));

        if (Panes.TryGetValue(paneGuid, out var existingPane))
        {
            return existingPane;
        }

        if (Package.GetGlobalService(typeof(SVsOutputWindow)) is not IVsOutputWindow outputWindow)
        {
            return null;
        }

        // The pane is created only when lookup fails or yields null, and is then looked up again.
        // It starts visible and is cleared with the solution.
        if (ErrorHandler.Failed(outputWindow.GetPane(ref paneGuid, out var pane)) || pane == null)
        {
            // Create the pane if it doesn't exist
            outputWindow.CreatePane(ref paneGuid, paneName, fInitVisible: 1, fClearWithSolution: 1);
            outputWindow.GetPane(ref paneGuid, out pane);
        }

        // A pane that still can't be found is not cached, so the next call tries again.
        if (pane != null)
        {
            Panes[paneGuid] = pane;            
        }
        
        return pane;
    }
}
