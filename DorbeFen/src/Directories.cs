/*
 * Extension helpers over directory paths built on System.IO, plus a parent lookup for RelativePath
 * values. Most return their input so calls can be chained, as in
 * file.CreateParentDirectoryIfAbsent() inside a write.
 */
namespace DorbeFen;

/// <summary>
///     Treat all directories as absolute paths.
/// </summary>
public static class Directories
{
    public static string GetDirectoryName(this string path) => Path.GetDirectoryName(path);


    public static string CreateParentDirectoryIfAbsent(this string path)
    {
        // Directory.CreateDirectory also creates any missing ancestors, so one call covers a deep
        // target.
        path.GetParentDirectory().CreateDirectoryIfAbsent();
        return path;
    }

    public static string CreateDirectoryIfAbsent(this string directory)
    {
        if (!directory.DirectoryExists())
        {
            Directory.CreateDirectory(directory);
        }

        return directory;
    }

    public static string GetParentDirectory(this string path)
    {
        // Directory.GetParent returns null for a root such as "C:\" or "/", which becomes an
        // exception here.
        return Directory.GetParent(path)?.FullName ?? throw new InvalidOperationException("No parent directory for path " + path);
    }

    public static bool DirectoryExists(this string directory)
    {
        return Directory.Exists(directory);
    }

    public static string GetTempDirectory()
    {
        return Path.GetTempPath();
    }

    public static string VerifyDirectoryExists(this string directory)
    {
        if (!directory.DirectoryExists())
        {
            throw new InvalidOperationException($"The directory {directory.Quoted()} does not exist.");
        }

        return directory;
    }

    /// <summary>
    /// Lazily yields a directory's own files before descending depth-first. skipDirectory gets each
    /// subdirectory path as EnumerateDirectories returns it and prunes that whole subtree; the
    /// starting directory is never tested.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesRecursively(
        this string directory,
        Func<string, bool> skipDirectory)
    {
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            yield return file;
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(directory).Where(x =>
                                                                                         !skipDirectory(x)))
        {
            foreach (var file in subdirectory.EnumerateFilesRecursively(skipDirectory))
            {
                yield return file;
            }
        }
    }


    /// <summary>
    ///     Returns the parent directory, or returns the same value if the directory is already empty.
    /// </summary>
    public static RelativePath GetParentDirectory(this RelativePath directory)
    {
        // A default RelativePath has a null Value and is treated like the empty path.
        var input = directory.Value ?? "";
        if (string.IsNullOrEmpty(input))
        {
            return RelativePath.SameLocationPath;
        }

        // Alternate separators become the primary one and trailing ones are dropped, so "a/b/"
        // gives parent "a", while a single segment such as "a" has no parent and yields
        // SameLocationPath.
        var path = input.
                       Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).
                       TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrEmpty(path))
        {
            return RelativePath.SameLocationPath;
        }

        var parent = Path.GetDirectoryName(path);
        return string.IsNullOrEmpty(parent)
            ? RelativePath.SameLocationPath
            : new RelativePath(parent);
    }
}
