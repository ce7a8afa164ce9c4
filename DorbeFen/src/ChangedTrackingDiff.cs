using Microsoft.VisualStudio.Text;

namespace DorbeFen;

/// <param name="NewTextSpan">The range of the changed text.</param>
/// <param name="RemovedText">The text that was removed. Any added text is in <see cref="NewTextSpan"/>.</param>
public record ChangedTrackingDiff(ITrackingSpan NewTextSpan, string RemovedText) : ITrackingDiff
{
    /// <summary>
    /// The path comes from the buffer, so it follows renames; RemovedText stays fixed while
    /// NewTextSpan tracks edits.
    /// </summary>
    public string File => NewTextSpan.TextBuffer.FilePath;
}
