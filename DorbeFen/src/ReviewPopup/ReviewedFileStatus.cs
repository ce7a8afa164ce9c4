/*
 * How a reviewed file changed; its first letter becomes the row's StatusLetter.
 */
namespace DorbeFen.ReviewPopup;

public enum ReviewedFileStatus
{
    Added,
    Modified,
    Deleted
}
