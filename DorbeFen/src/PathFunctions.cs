/*
 * Converts and compares paths as strings and as RelativePath values. GetRelativePath goes through
 * Uri to relate two absolute locations, while the forward-slash helpers work purely on text: they
 * rewrite backslashes to '/' and match segments case-insensitively. The Verify methods return
 * their input for chaining or throw InvalidOperationException.
 */
namespace DorbeFen;

public static class PathFunctions
{
    public static RelativePath GetRelativePath(this string fullPath, string relativeTo)
    {
        var basePath = Path.GetFullPath(relativeTo);

        // A base with an extension that is not an existing directory is taken as a file, so
        // "C:\repo\app.csproj" becomes "C:\repo".
        if (Path.HasExtension(basePath) && !Directory.Exists(basePath))
        {
            basePath = Path.GetDirectoryName(basePath) ?? basePath;
        }

        // Uri.MakeRelativeUri treats a last segment without a trailing separator as a file, so
        // "C:\repo" would give paths relative to "C:\".
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
            !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            basePath += Path.DirectorySeparatorChar.ToString();
        }

        var baseUri = new Uri(basePath, UriKind.Absolute);
        var absolutePathUri = new Uri(Path.GetFullPath(fullPath), UriKind.Absolute);

        if (!string.Equals(baseUri.Scheme, absolutePathUri.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Can't calculate relative path because the paths have different schemes.");
        }

        var relativeUri = baseUri.MakeRelativeUri(absolutePathUri);
        // MakeRelativeUri escapes characters such as spaces as "%20" and unescaping restores them;
        // base "C:\repo\" and "C:\repo\my src\a.cs" give "my src/a.cs", then "my src\a.cs" on
        // Windows.
        var relativePathString = Uri.UnescapeDataString(relativeUri.ToString());

        if (string.Equals(absolutePathUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
        {
            relativePathString = relativePathString.Replace('/', Path.DirectorySeparatorChar);
        }

        return relativePathString.ToRelativePath();
    }

    public static RelativePath GetRelativePath(
        this RelativePath fullPath,
        RelativePath relativeTo)
    {
        return fullPath.Value.GetRelativePath(relativeTo.Value);
    }

    public static RelativePath ToRelativePath(this string path)
    {
        return new RelativePath(path);
    }

    public static string GetAbsolutePath(this RelativePath path, string parentDirectory)
    {
        return parentDirectory.AppendPath(path.Value);
    }

    public static string EnsureEndsWithDirectorySeparator(this string path)
    {
        return path.EndsWithDirectorySeparatorChar()
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    public static bool EndsWithDirectorySeparatorChar(this string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar);
    }

    public static string AppendPath(this string path, string subPath)
    {
        return Path.Combine(path, subPath);
    }

    public static RelativePath AppendPath(this RelativePath path, string other)
    {
        return path.Value.AppendPath(other).ToRelativePath();
    }

    public static bool PathEquals(this string path, string other)
    {
        // NOTE: the paths can be empty or null and then they are compared only when both are null or empty.
        if (other.IsNullOrWhiteSpace())
        {
            return path.IsNullOrWhiteSpace();
        }
        
        if (path.IsNullOrWhiteSpace())
        {
            return other.IsNullOrWhiteSpace();
        }

        // Both sides are expanded against the current directory and compared ignoring case, so
        // "a/../b" equals "b" and "C:\Repo" equals "c:\repo".
        return string.Equals(
            Path.GetFullPath(path),
            Path.GetFullPath(other),
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool PathEquals(this RelativePath path, RelativePath other)
    {
        return path.Value.PathEquals(other.Value);
    }

    public static RelativePath ToForwardSlashPath(this RelativePath path)
    {
        return path.Value.ToForwardSlashPath().ToRelativePath();
    }

    public static string ToForwardSlashPath(this string path)
    {
        return path.Replace('\\', '/');
    }

    public static string VerifyIsFileName(this string name)
    {
        // Path.GetInvalidFileNameChars includes the directory separator, so a name with a
        // directory part fails; a trailing dot or space is also rejected.
        if (name.IsNullOrWhiteSpace() ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.EndsWith(".", StringComparison.Ordinal) ||
            name.EndsWith(" ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Expected a filename without a directory.");
        }

        return name;
    }

    public static string VerifyIsRelativePath(this string path)
    {
        if (Path.IsPathRooted(path))
        {
            throw new InvalidOperationException($"Expected relative path but got: '{path}'");
        }

        return path;
    }

    public static string VerifyIsAbsolutePath(this string path)
    {
        if (!Path.IsPathRooted(path))
        {
            throw new InvalidOperationException($"Expected absolute path but got: '{path}'");
        }

        return path;
    }
    
    public static bool IsParentDirectoryOf(this RelativePath path, RelativePath other)
    {
        // Splitting on either separator and dropping empty segments makes "a//b/" and "a\b" both
        // [a, b].
        var left = path.Value.Split('/', '\\').Where(x => x.Length > 0).ToList();
        var right = other.Value.Split('/', '\\').Where(x => x.Length > 0).ToList();
        
        // The parent needs strictly fewer segments: "a/b" is parent of "a/b/c" but not of itself,
        // and the empty path is parent of every non-empty path.
        if (left.Count >= right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; ++i)
        {
            // Whole segments are compared ignoring case, so "a/b" is not parent of "a/bc/d".
            if (!string.Equals(left[i], right[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsAbsolutePath(this string directory)
    {
        return Path.IsPathRooted(directory);
    }

    public static bool IsRootDirectory(this RelativePath directory)
    {
        // True for "", "/" and "\", where only separators remain.
        return string.IsNullOrEmpty(directory.Value.TrimEnd('/', '\\'));
    }

    public static RelativePath TrimEnd(this RelativePath path, string suffix)
    {
        return path.Value.TrimEnd(suffix).ToRelativePath();
    }

    public static string GetFileName(this RelativePath path)
    {
        return Files.GetFileName(path.Value);
    }

    public static RelativePath AppendSuffix(this RelativePath path, string suffix)
    {
        return (path.Value + suffix).ToRelativePath();
    }

    /// <summary>
    ///     Returns file extension without the dot and returns it in lower case.
    /// </summary>
    public static string GetLowerCaseExtensionWithoutDot(this string path)
    {
        return Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    }

    public static string GetChildDirectory(this string directory, string parentDirectory)
    {
        // Expects directory to start with parentDirectory plus one '/': "a/b/c" under "a" gives
        // suffix "b/c", child "b", result "a/b"; under "" it gives "a".
        var suffix = parentDirectory.Length == 0 ? directory : directory.Substring(parentDirectory.Length + 1);
        var child = suffix.Split('/')[0];
        return parentDirectory.Length == 0 ? child : parentDirectory + "/" + child;
    }

    public static string GetForwardSlashDirectory(this string path)
    {
        var transformed = path.ToForwardSlashPath();
        // "a\b\c.txt" gives "a/b"; a path with no separator gives "".
        var index = transformed.LastIndexOf('/');

        return index >= 0 ? transformed.Substring(0, index) : "";
    }

    public static string GetLastPathSegment(this string path)
    {
        var transformed = path.ToForwardSlashPath();
        // LastIndexOf gives -1 without a separator, so the whole string is returned.
        return transformed.Substring(transformed.LastIndexOf('/') + 1);
    }

    public static string GetForwardSlashPathRelativeTo(this string path, string directory)
    {
        var transformed = path.ToForwardSlashPath();
        // Path "src\a\b.cs" with directory "src/" gives "a/b.cs"; with an empty directory or a
        // path outside it, the whole path comes back in forward slashes.
        var baseTransformed = directory.ToForwardSlashPath().TrimEnd('/');

        return baseTransformed.Length > 0 &&
               transformed.GetForwardSlashDirectory().IsSameOrSubdirectoryOf(baseTransformed)
            ? transformed.Substring(baseTransformed.Length + 1)
            : transformed;
    }

    public static string GetFullPathRelativeTo(this string path, string directory)
    {
        // A rooted path ignores directory; a relative one is joined to it, and GetFullPath then
        // resolves "..".
        return Path.GetFullPath(path.IsAbsolutePath() ? path : directory.AppendPath(path));
    }

    public static bool IsSameOrSubdirectoryOf(this string directory, string parentDirectory)
    {
        // The appended "/" keeps "src2" from counting as inside "src"; both arguments must already
        // use forward slashes.
        return directory.Equals(parentDirectory, StringComparison.OrdinalIgnoreCase) ||
               directory.StartsWith(parentDirectory + "/", StringComparison.OrdinalIgnoreCase);
    }
}
