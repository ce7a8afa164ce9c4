using Microsoft.VisualStudio.Text;

namespace DorbeFen;

//This is for when some added text replaces some removed text.  If these are consecutive, only the changed text is recorded
public record ChangedTextDiff(Span NewTextSpan, string RemovedText) : ITextDiff
{
    /// <summary>
    /// The span covers only the new text, and the removed text it replaced is held as a string.
    /// </summary>
    public Span NewTextSpan { get; init; } = NewTextSpan;
    public string RemovedText { get; init; } = RemovedText;

    public void Deconstruct(out Span NewTextSpan, out string RemovedText)
    {
        NewTextSpan = this.NewTextSpan;
        RemovedText = this.RemovedText;
    }
}
