namespace DorbeFen;

/// <summary>
/// Holds no members; the file exists only to carry namespace-wide declarations.
/// </summary>
internal class GlobalUsings
{
}
