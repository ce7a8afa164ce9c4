/*
 * Extension helpers for reading, writing, checking and moving files, plus extension checks on
 * RelativePath values. Writers create the missing parent directory first and return the path for
 * chaining. The encoding-aware ReadAllText and WriteAllText overloads let a file be read, its
 * encoding learned and then written back the same way; missing files read as empty text.
 */
using System.Text;

namespace DorbeFen;

/// <summary>
///     Treats all files as absolute file paths.
/// </summary>
public static class Files
{
    public static bool FileExists(this string path)
    {
        return File.Exists(path);
    }

    public static string VerifyFileExists(this string file)
    {
        if (!file.FileExists())
        {
            throw new InvalidOperationException($"The file {file.Quoted()} does not exist.");
        }

        return file;
    }

    public static bool FileHasExtension(this string file, string extension)
    {
        // A bare extension gets its dot, so "cs" and ".cs" test alike; EndsWith here is
        // case-sensitive, so "A.CS" does not match ".cs".
        if (!extension.StartsWith("."))
        {
            extension = "." + extension;
        }

        return file.EndsWith(extension);
    }

    public static bool FileHasExtension(this RelativePath file, string extension)
    {
        return file.Value.FileHasExtension(extension);
    }

    public static bool IsRazorFile(this RelativePath file)
    {
        // "Page.razor" matches but "Page.razor.css" does not, since only the end of the name is
        // compared.
        return file.FileHasExtension(".razor");
    }

    public static bool IsRazorCssFile(this RelativePath file)
    {
        return file.Value.EndsWith(".razor.css");
    }

    public static bool IsFunctionFile(this RelativePath file)
    {
        return file.Value.EndsWith(".Functions.cs");
    }

    public static bool IsRazorFile(this string file)
    {
        return file.FileHasExtension(".razor");
    }

    public static string GetFileName(this string file)
    {
        return Path.GetFileName(file);
    }

    public static string GetFileNameWithoutExtension(this string file)
    {
        return Path.GetFileNameWithoutExtension(file);
    }

    public static string GetFileNameWithoutExtension(this RelativePath file)
    {
        return GetFileNameWithoutExtension(file.Value);
    }

    /// <summary>
    /// Reads from the first "namespace " up to the next ";" or "{", or the end of the text, then
    /// trims. This fits both a file-scoped and a block-scoped declaration.
    /// </summary>
    public static string GetNamespace(this string file)
    {
        // The whole file is read first, so a missing file throws from File.ReadAllText before the
        // namespace check.
        var parser = File.ReadAllText(file).
                         ToFluentParser();

        if (!parser.TrySkipAfter("namespace ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The file {file.Quoted()} does not contain a namespace declaration.");
        }

        return parser.ReadToEnd().Split(';', '{')[0].Trim();
    }

    public static string CreateEmptyFile(this string file)
    {
        // File.Create truncates an existing file to zero length; the using releases the handle
        // before returning.
        using var stream = File.Create(Directories.CreateParentDirectoryIfAbsent(file));
        return file;
    }

    public static string MoveFile(this string from, string to)
    {
        Directories.CreateParentDirectoryIfAbsent(to);
        // This File.Move overload throws if the destination already exists.
        File.Move(from, to);
        return to;
    }

    public static RelativePath VerifyIsRazorFile(this RelativePath file)
    {
        if (!file.IsRazorFile())
        {
            throw new InvalidOperationException($"The file {file.Quoted()} is not a .razor file.");
        }

        return file;
    }

    public static RelativePath VerifyIsRazorCssFile(this RelativePath file)
    {
        if (!file.IsRazorCssFile())
        {
            throw new InvalidOperationException($"The file {file.Quoted()} is not a .razor.css file.");
        }

        return file;
    }

    public static IEnumerable<string> ReadAllLines(this string file)
    {
        return File.ReadAllLines(file);
    }

    public static string GetFileNameOnDisk(this string file)
    {
        if (!file.FileExists())
        {
            return null;
        }

        // The file name serves as the search pattern, so on a case-insensitive file system the
        // name comes back with its casing on disk, e.g. "readme.md" as "README.md".
        return Directory.GetFiles(file.GetDirectoryName(), file.GetFileName()).
                         Select(Path.GetFileName).
                         FirstOrDefault();
    }

    public static string ReadAllTextOrEmpty(this string file)
    {
        if (!file.FileExists())
        {
            return "";
        }

        return File.ReadAllText(file);
    }

    public static string ReadAllTextOrEmpty(
        this string file,
        out Encoding encoding)
    {
        // Set before the existence check so a missing file still reports UTF-8 without a byte
        // order mark.
        encoding = new UTF8Encoding(false);

        if (!file.FileExists())
        {
            return "";
        }

        return file.ReadAllText(out encoding);
    }

    /// <summary>
    ///     Returns true when the file was read, otherwise the file could be open in another application and locked.
    /// </summary>
    public static bool TryReadAllText(this string file, Encoding encoding, out string result)
    {
        try
        {
            result = File.ReadAllText(file, encoding);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            result = null;
            return false;
        }
    }

    public static string WriteAllText(this string file, string content)
    {
        File.WriteAllText(file.CreateParentDirectoryIfAbsent(), content);
        return file;
    }

    /// <summary>
    /// WriteAllText with arguments swapped, so a chain can start from the text.
    /// </summary>
    public static string WriteAllTextToFile(this string text, string file)
    {
        file.WriteAllText(text);
        return file;
    }

    public static string WriteAllBytesToFile(this byte[] bytes, string file)
    {
        File.WriteAllBytes(file.CreateParentDirectoryIfAbsent(), bytes);
        return file;
    }

    public static string AppendLineToFile(this string line, string file)
    {
        File.AppendAllText(
            file.CreateParentDirectoryIfAbsent(),
            line + Environment.NewLine);

        return file;
    }

    public static string DeleteFileIfExists(this string file)
    {
        if (file.FileExists())
        {
            File.Delete(file);
        }
        return file;
    }

    public static string ReadAllText(
        this string file,
        out Encoding encoding)
    {
        // Byte order mark detection is on, so a file with a BOM is read in that encoding;
        // otherwise the UTF-8 given here applies, and writing back with it adds no BOM.
        using var reader = new StreamReader(
            file,
            new UTF8Encoding(false), // "encode using UTF8->BOM" https://github.com/dotnet/aspnetcore/issues/2834
            true);

        // encoding will be changed when opening a file with different encoding
        var contents = reader.ReadToEnd();
        // CurrentEncoding is only settled once reading has begun, hence it is taken after
        // ReadToEnd.
        encoding = reader.CurrentEncoding;

        return contents;
    }

    public static string WriteAllText(
        this string file,
        string content,
        Encoding encoding)
    {
        File.WriteAllText(file.CreateParentDirectoryIfAbsent(), content, encoding);
        return file;
    }

    public static string InsertLineIntoFile(this string file, string line, int index)
    {
        var lines = file.ReadAllLines().ToList();
        // List.Insert accepts 0 through the line count, so index 3 on a 3-line file appends; a
        // larger index throws ArgumentOutOfRangeException before the file is written.
        lines.Insert(index, line);
        // The file is rewritten with Environment.NewLine endings and File.WriteAllLines' default
        // encoding, whatever it had before.
        File.WriteAllLines(file, lines);
        return file;
    }

    public static string VerifyFileHasExtension(this string file, string extension)
    {
        if (!file.FileHasExtension(extension))
        {
            throw new InvalidOperationException(
                $"The file {file.Quoted()} does not have the extension {extension.Quoted()}.");
        }

        return file;
    }

    /// <summary>
    /// Unlike the RelativePath overload this returns true rather than the path; a non-razor file
    /// throws instead of returning false.
    /// </summary>
    public static bool VerifyIsRazorFile(this string file)
    {
        if (!file.IsRazorFile())
        {
            throw new InvalidOperationException($"The file {file.Quoted()} is not a .razor file.");
        }

        return true;
    }
}
