using Microsoft.VisualStudio.Text;

namespace DorbeFen;

/// <param name="AddedTextSpan">The range of the added text.</param>
public record AddedTrackingDiff(ITrackingSpan AddedTextSpan) : ITrackingDiff
{
    /// <summary>
    /// The path comes from the buffer, so it follows renames of that buffer.
    /// </summary>
    public string File => AddedTextSpan.TextBuffer.FilePath;
}
