/*
 * Tests helpers for Razor components and their CSS. They derive tag names and templates, pair
 * source files with functions files, read namespaces, and choose the CSS directory under wwwroot
 * or assets. They also place @import lines in the main CSS file and insert class rules before
 * media queries. Each project lives in a fresh temporary directory with only the folders a test
 * asks for.
 */
using System;
using System.IO;
using System.Linq;
using DorbeFen.Controls;
using Xunit;

namespace DorbeFen.Tests.Shell;

public class RazorCommandTests
{
    /// <summary>
    /// Creates the requested folders under a new temporary root. The App.csproj path is only named
    /// and never written.
    /// </summary>
    private static Stubs.Project NewProject(params string[] directories)
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        foreach (var directory in directories)
        {
            Directory.CreateDirectory(Path.Combine(root, directory));
        }

        return new Stubs.Project(Path.Combine(root, "App.csproj"));
    }

    [Fact]
    public void A_razor_template_uses_the_component_name_as_its_tag()
    {
        // "UserViewList" becomes "user-list", while "View" and "Viewer" stay whole as "view" and
        // "viewer".
        Assert.Equal(["user-list", "view", "viewer"], new[] { "UserViewList", "View", "Viewer" }.Select(name => name.GetRazorComponentTagName()));
        Assert.Equal("<user-list class=@Class>\r\n\r\n</user-list>\r\n@code {\r\n\r\n}", "UserViewList".GetRazorFileTemplate(out var caret));
        // The opening tag "<user-list class=@Class>" has 24 characters and "\r\n" adds 2, so the
        // caret lands at 26, on the empty line between the tags.
        Assert.Equal(26, caret);
        // The CSS file's rule uses the tag name taken from the Razor file name, so UserProfile
        // gives "user-profile".
        Assert.Equal("user-profile {\r\n\r\n}\r\n", "Pages/UserProfile.razor".ToRelativePath().GetNewRazorCssFileContent());
    }

    [Fact]
    public void A_source_file_and_its_functions_file_point_at_each_other()
    {
        var functionFile = "Pages/Home.cs".ToRelativePath().GetFunctionFilePath();

        Assert.Equal("Pages/Home.Functions.cs".ToRelativePath(), functionFile);
        // The two paths map back and forth, so going from Home.cs to Home.Functions.cs and back
        // returns the start.
        Assert.Equal("Pages/Home.cs".ToRelativePath(), functionFile.GetSourceFilePathFromFunctionFile());
    }

    [Fact]
    public void The_functions_file_of_a_razor_code_behind_gets_the_components_class_name_and_namespace()
    {
        var project = NewProject("Pages");
        // The code-behind uses a block-scoped namespace, yet the generated functions file uses a
        // file-scoped one with CRLF line endings.
        File.WriteAllText(Path.Combine(project.GetRootDirectory(), "Pages", "Home.razor.cs"), "namespace App.Pages\n{\n    public partial class Home { }\n}\n");

        var functionFile = "Pages/Home.razor.cs".ToRelativePath().GetFunctionFilePath().CreateFunctionFile(project);

        // The class name comes from the partial class declared in the code-behind, with
        // "Functions" appended.
        Assert.Equal("namespace App.Pages;\r\n\r\npublic static class HomeFunctions {\r\n\r\n}", File.ReadAllText(functionFile.GetAbsolutePath(project)));
    }

    [Fact]
    public void The_namespace_is_read_from_a_file_or_block_scoped_declaration()
    {
        var file = Path.GetTempFileName();

        // A file-scoped declaration preceded by a using line.
        File.WriteAllText(file, "using System;\nnamespace App.Pages;\npublic class A { }");
        Assert.Equal("App.Pages", file.GetNamespace());
        // A block-scoped declaration, with other code inside the braces.
        File.WriteAllText(file, "namespace App.Pages\n{\n    public class A { int x; }\n}");
        Assert.Equal("App.Pages", file.GetNamespace());
    }

    [Fact]
    public void Only_an_import_of_a_relative_file_counts()
    {
        Assert.True("@import \"Pages/Home.razor.css\";".IsImportCssRelativeFileLine(out var imported));
        Assert.Equal("Pages/Home.razor.css".ToRelativePath(), imported);
        // A path with a leading slash and a url() import do not count; only a quoted relative path
        // does.
        Assert.False("@import \"/Pages/Home.razor.css\";".IsImportCssRelativeFileLine(out _));
        Assert.False("@import url(x.css);".IsImportCssRelativeFileLine(out _));
        Assert.False("body { }".IsImportCssRelativeFileLine(out _));
    }

    [Fact]
    public void Razor_css_files_live_under_wwwroot_before_assets()
    {
        // When both folders exist, wwwroot wins, and the Razor file's relative path is mirrored
        // under its css folder.
        Assert.Equal("wwwroot/css/Pages/Home.razor.css".ToRelativePath(), "Pages/Home.razor".ToRelativePath().GetRazorCssFile(NewProject("assets", "wwwroot")));
        // Only the "assets" folder exists, so "assets/css" is returned without that folder
        // existing.
        Assert.Equal("assets/css".ToRelativePath(), NewProject("assets").GetCssDirectory());
        // With neither folder present the call throws.
        Assert.Throws<InvalidOperationException>(() => NewProject().GetCssDirectory());
    }

    [Fact]
    public void An_import_goes_after_the_last_import_of_its_folder_or_a_parent_else_at_the_end_and_never_twice()
    {
        var project = NewProject("wwwroot/css");
        var mainCss = project.GetMainCssFile();
        // The lines are 0 "Shared/Nav", 1 "Pages/Index" and 2 "body { }".
        File.WriteAllLines(mainCss.GetAbsolutePath(project), ["@import \"Shared/Nav.razor.css\";", "@import \"Pages/Index.razor.css\";", "body { }"]);

        // "Pages/Index" is the last import from the parent folder "Pages", so the new line goes
        // right after it, at 2.
        Assert.True(mainCss.TryInsertImportCssFileLine("Pages/Sub/A.razor.css".ToRelativePath(), project, out var index));
        Assert.Equal(2, index);
        // No earlier import shares a folder with "Other", so the line goes at the end. That is 4
        // now that A sits at 2 and body has moved to 3.
        Assert.True(mainCss.TryInsertImportCssFileLine("Other/B.razor.css".ToRelativePath(), project, out index));
        Assert.Equal(4, index);
        // An import that is already present is not added again.
        Assert.False(mainCss.TryInsertImportCssFileLine("Shared/Nav.razor.css".ToRelativePath(), project, out _));
        Assert.Equal("@import \"Pages/Sub/A.razor.css\";", File.ReadAllLines(mainCss.GetAbsolutePath(project))[2]);
    }

    [Fact]
    public void The_css_classes_under_the_caret_become_rules_before_the_media_queries()
    {
        var razor = "<div class=\"btn btn-primary x@y\">";
        // The caret inside "primary" selects the whole class attribute value.
        Assert.True(razor.TryGetStringUnderCursor(razor.IndexOf("primary", StringComparison.Ordinal), out var classes));
        // "x@y" holds a Razor expression and is dropped, leaving only plain class names.
        Assert.Equal(["btn", "btn-primary"], classes.GetCssClassNames());

        var css = ".btn-primary {\r\n}\r\n/* phones */\r\n@media (max-width: 600px) {\r\n}\r\n";
        // ".btn-primary" does not count as the class "btn", but ".btn:hover" does, because the
        // name must end where the selector does.
        Assert.False(css.ContainsCssClass("btn"));
        Assert.True(".btn:hover { }".ContainsCssClass("btn"));

        // "btn-primary" already exists and the second "btn" repeats the first, so only ".btn" is
        // inserted. It goes before the comment that precedes the media query, and blank lines
        // separate it from its neighbours.
        var inserted = css.InsertCssClasses(["btn", "btn-primary", "btn"], out var firstLine);
        Assert.Equal(".btn-primary {\r\n}\r\n\r\n.btn {\r\n\r\n}\r\n\r\n/* phones */\r\n@media (max-width: 600px) {\r\n}\r\n", inserted);
        Assert.Equal(3, firstLine);
    }

    [Fact]
    public void A_file_icon_follows_the_files_extension()
    {
        // Extensions are matched without regard to case, and cshtml counts as Razor.
        Assert.Equal([FileIconKind.Xml, FileIconKind.Razor, FileIconKind.Razor, FileIconKind.CSharp, FileIconKind.Other],
            new[] { "App.CSPROJ", "A.razor", "B.cshtml", "C.cs", "D.txt" }.Select(FileTypeIconFunctions.GetFileIconKind));
    }
}
