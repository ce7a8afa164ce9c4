using Microsoft.VisualStudio.Text;

namespace DorbeFen;

//This is a tracking point to keep track of where the removed text will be at the time of viewing
public record RemovedTrackingDiff(ITrackingPoint RemovePoint, string RemovedText) : ITrackingDiff
{
    /// <summary>
    /// The point moves with buffer edits, so the removed text is placed where its position has
    /// shifted to at viewing time.
    /// </summary>
    public ITrackingPoint RemovePoint { get; init; } = RemovePoint;
    public string RemovedText { get; init; } = RemovedText;
    
    /// <summary>
    /// Computed on each read from the point's current buffer.
    /// </summary>
    public string File => RemovePoint.TextBuffer.FilePath;

    public void Deconstruct(out ITrackingPoint RemovePoint, out string RemovedText)
    {
        RemovePoint = this.RemovePoint;
        RemovedText = this.RemovedText;
    }
}
