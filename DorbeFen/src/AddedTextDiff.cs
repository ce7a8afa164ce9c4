using Microsoft.VisualStudio.Text;

namespace DorbeFen;

//This is the immutable record of added text, to be placed alongside the edit in the board
public record AddedTextDiff(Span AddedTextSpan) : ITextDiff
{
    public Span AddedTextSpan { get; init; } = AddedTextSpan;

    /// <summary>
    /// Deconstruct is written out explicitly, matching the primary constructor's single parameter.
    /// </summary>
    public void Deconstruct(out Span AddedTextSpan)
    {
        AddedTextSpan = this.AddedTextSpan;
    }
}
