/*
 * Connects the review view model to Visual Studio. It binds the standard next- and
 * previous-location commands to the review list, and it opens the review tool window and focuses
 * it.
 */
namespace DorbeFen;

using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DorbeFen.ReviewPopup;

public static class ReviewToolWindowFunctions
{
    public static void AddReviewLocationCommands(this IMenuCommandService commands, ReviewPopupViewModel model, Action refreshSession)
    {
        // Builds one shell command for a standard command id; previous selects backward
        // navigation.
        void add(VSConstants.VSStd97CmdID id, bool previous)
        {
            var command = new OleMenuCommand(
                (_, _) =>
                {
                    // The session is refreshed first, so navigation works on the current review
                    // state.
                    refreshSession();
                    model.GoToFileLocation(previous);
                },
                new(VSConstants.GUID_VSStandardCommandSet97, (int)id));

            // The enabled state is recomputed each time the shell queries status, so the command
            // is disabled while there are no rows.
            command.BeforeQueryStatus += (_, _) => command.Enabled = model.HasRows;
            commands.AddCommand(command);
        }

        add(VSConstants.VSStd97CmdID.NextLocation, false);
        add(VSConstants.VSStd97CmdID.PreviousLocation, true);
    }

    public static void ShowReviewToolWindow(this DorbeFenPackage package)
    {
        ThreadHelper.ThrowIfNotOnUIThread();

        // Passing true creates the single instance (id 0) if it does not exist yet.
        var view = (ReviewToolWindow)package.FindToolWindow(typeof(ReviewToolWindow), 0, true);

        if (view?.Frame is not IVsWindowFrame frame)
            throw new InvalidOperationException("Could not create the files under review tool window.");

        // Keyboard focus within the review view is read before Show. If the view already had
        // focus, the selection moves on to the next file.
        var editorHasFocus = view.View.IsKeyboardFocusWithin;

        view.RefreshSession();

        ErrorHandler.ThrowOnFailure(frame.Show());

        if (editorHasFocus) 
            view.ViewModel.SelectNextFile();
            
        // The search box always gets focus last, including when the window was newly shown.
        view.View.FocusSearchBox();
    }
}
