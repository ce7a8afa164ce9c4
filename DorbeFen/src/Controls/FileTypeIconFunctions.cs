/*
 * Maps a file name to a FileIconKind by the extension PathFunctions returns. Several project and
 * manifest extensions share Xml, and any unlisted extension, such as "txt", gives Other.
 */
namespace DorbeFen.Controls;

public static class FileTypeIconFunctions
{
    public static FileIconKind GetFileIconKind(this string fileName) => PathFunctions
        .GetLowerCaseExtensionWithoutDot(fileName) switch
        {
            "cs" => FileIconKind.CSharp,
            "xaml" => FileIconKind.Xaml,
            "xml" or "csproj" or "vsct" or "config" or "props" or "targets" or "vsixmanifest" => FileIconKind.Xml,
            "json" => FileIconKind.Json,
            "md" => FileIconKind.Markdown,
            "cshtml" or "razor" => FileIconKind.Razor,
            _ => FileIconKind.Other
        };
}
