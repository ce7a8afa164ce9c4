namespace DorbeFen;

/// <summary>
/// An immutable diff given by offsets in a file's text: added, changed or removed text.
/// </summary>
public interface ITextDiff
{
}
