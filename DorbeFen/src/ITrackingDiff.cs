/*
 * Contract for a diff that reports which file it belongs to.
 */
namespace DorbeFen;

public interface ITrackingDiff
{
    string File { get; }
}
