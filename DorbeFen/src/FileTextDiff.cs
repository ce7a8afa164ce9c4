/*
 * Pairs a file name with one of its text diffs.
 */
namespace DorbeFen;

public struct FileTextDiff
{
    public string File { get; }
    public ITextDiff Diff { get; }
    
    public FileTextDiff(string file, ITextDiff diff)
    {
        File = file;
        Diff = diff;
    }
}
