using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen;

[Export(typeof(IWpfTextViewCreationListener))]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public sealed class ReviewDiffTracker : IWpfTextViewCreationListener
{
    public void TextViewCreated(IWpfTextView view)
    {
        // The document buffer is shared by all views of the file, so counting is per file rather
        // than per view.
        var buffer = view.TextDataModel.DocumentBuffer;
        if (!buffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument), out var document)) return;
        // Trying to keeping the document tracked after close is extremely difficult because it is nearly impossible to distinguish docs open + modified vs just modified.
        // We can't restore modified state on close because documents get deleted, whereas on overwrite the buffer gets replaced (so the old buffer and its subscribers are lost).
        // And checking provisional (would be nice for editor memory usage, but this is the default config of VS, so most users get addicted to it) docs don't raise opened.
        // So just give up on them, other than for convenience while they're open. Close -> reopen will lose tracking ATM.
        if (ReviewDiffFunctions.AddOpenedView(buffer) == 1) Opened(document);
        view.Closed += (_, _) =>
                       {
                           if (ReviewDiffFunctions.RemoveOpenedView(buffer) == 0) Closed(document);
                       };
    }

    private static void Opened(ITextDocument document)
    {
        // A dirty buffer already differs from disk, so its current snapshot cannot serve as the
        // saved state.
        if (!document.IsDirty) ReviewDiffFunctions.SetLastSavedSnapshot(document.TextBuffer, document.TextBuffer.CurrentSnapshot);
        document.FileActionOccurred += HandleFileActionOccurred;
        ReviewDiff.TrackInstanceFile(document.TextBuffer);
    }

    private static void Closed(ITextDocument document)
    {
        document.FileActionOccurred -= HandleFileActionOccurred;
        ReviewDiff.UntrackInstanceFile(document.TextBuffer);
    }

    /// <summary>
    /// Schedules saving, because <see cref="ReviewDiffTracker"/> doesn't always receive changes, such as when
    /// when files are changed outside of a VS editor, which means a received change doesn't always allow updating in realtime.
    /// </summary>
    private static void HandleFileActionOccurred(object sender, TextDocumentFileActionEventArgs args)
    {
        var buffer = ((ITextDocument)sender).TextBuffer;
        // Change the tracked "saved" state, otherwise the diff won't take after buffer.Replace.
        if ((args.FileActionType & (FileActionTypes.ContentSavedToDisk | FileActionTypes.ContentLoadedFromDisk)) != 0)
            ReviewDiffFunctions.SetLastSavedSnapshot(buffer, buffer.CurrentSnapshot);
        // Untracked buffers never trigger a save.
        if (ReviewDiff.Instance.TrackingDiffsByBuffer.Contains(buffer)) ReviewDiffAutoSave.Schedule();
    }
}
