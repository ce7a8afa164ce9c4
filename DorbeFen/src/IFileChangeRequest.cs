/*
 * Tool call request that names the full path of a file.
 */
namespace DorbeFen;

public interface IFileChangeRequest : IToolCallRequest
{
    string FullPath { get; }
}
