/*
 * Direction for stepping to the next or previous review diff.
 */
namespace DorbeFen;

public enum ReviewDiffDirection
{
    Next,
    Previous
}
