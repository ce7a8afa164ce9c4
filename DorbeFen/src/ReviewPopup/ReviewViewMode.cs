/*
 * Chooses between a flat file list and a folder tree layout.
 */
namespace DorbeFen.ReviewPopup;

public enum ReviewViewMode
{
    Flat,
    Tree,
}
