namespace DorbeFen;

//This is text that has been removed, but only based on the original code.  It has been shifted depending on how many characters are replaced with each addition
public record RemovedTextDiff(int RemovePosition, string RemovedText) : ITextDiff
{
    /// <summary>
    /// Position in the original code, not the current buffer, so it does not follow later edits.
    /// </summary>
    public int RemovePosition { get; init; } = RemovePosition;
    public string RemovedText { get; init; } = RemovedText;

    /// <summary>
    /// Supports positional patterns over position and removed text.
    /// </summary>
    public void Deconstruct(out int RemovePosition, out string RemovedText)
    {
        RemovePosition = this.RemovePosition;
        RemovedText = this.RemovedText;
    }
}
