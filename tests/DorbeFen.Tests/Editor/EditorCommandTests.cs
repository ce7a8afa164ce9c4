/*
 * Tests editor commands in two forms: as functions over source text or syntax trees, and as key
 * handlers run against a TextEditor built over a TextView and TextBuffer. Text functions take
 * source and a position and return the new text or the insertions to make. Key handlers in
 * TextEditorCommandFunctions take an EditorCommandInput, change the editor in place, and return
 * Stop when they handle the key or Continue to pass it on. One test checks that the handler path
 * and the string conversion produce the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeFen.Stubs;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace DorbeFen.Tests.Editor;

public class EditorCommandTests
{
    /// <summary>
    /// Places the caret at the given offset. The file name matters, because the Enter test relies
    /// on a .cshtml file having no syntax tree. The three nulls leave the remaining constructor
    /// arguments unset.
    /// </summary>
    private static TextEditor Editor(string text, int caret, string file = "/solution/A.cs") =>
        new(new TextStructureNavigator(), new TextView(new TextBuffer(text, file), caret), null, null, null);

    /// <summary>
    /// Joins lines with Environment.NewLine, so the expected text matches what the conversions
    /// write on the current platform.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Fact]
    public void Unclosed_brackets_are_closed_innermost_first_before_a_closer_or_at_the_end()
    {
        // For "f(a[" with the caret at the end, "[" is closed first at 4 and "(" after it at 5. In
        // "{ f(a[ }" with the caret at 6, the closers go before the "}" at 7, and each position
        // counts the earlier insertion.
        Assert.Equal([(4, ']'), (5, ')')], "f(a[".GetAutoCompleteInsertions(4));
        Assert.Equal([(7, ']'), (8, ')')], "{ f(a[ }".GetAutoCompleteInsertions(6));
    }

    [Fact]
    public void Single_statement_blocks_become_expression_bodies_or_braceless_statements()
    {
        // A method body becomes "=>" with the expression on the next line. An if body loses its
        // braces and moves to its own line. A lambda collapses inline.
        Assert.Equal(Lines("class C {", "    int F() =>", "        1;", "}"), Lines("class C {", "    int F() { return 1; }", "}").ConvertToExpressionBody());
        Assert.Equal(Lines("class C { void F(bool b) { if (b) ", "    F(b); } }"), "class C { void F(bool b) { if (b) { F(b); } } }".ConvertToExpressionBody());
        Assert.Equal("class C { System.Func<int, int> f = x => x + 1; }", "class C { System.Func<int, int> f = x => { return x + 1; }; }".ConvertToExpressionBody());
    }

    [Fact]
    public void The_editor_replaces_the_same_span_as_the_string_conversion()
    {
        var code = Lines("class C", "{", "    int F()", "    {", "        return 1;", "    }", "}");
        var editor = Editor(code, 0);
        var block = code.GetSyntaxTree().GetRoot().DescendantNodes().OfType<BlockSyntax>().First();

        // Replacing the block's span with a space plus its single statement must give exactly what
        // ConvertToExpressionBody gives for the whole text.
        editor.TextView.ReplaceText(block.GetTextSpan().GetSnapshotSpan(editor.Snapshot), " " + block.GetSingleStatementBody(editor));

        Assert.Equal(code.ConvertToExpressionBody(), editor.Text);
    }

    [Fact]
    public void Marking_a_type_binary_serializable_tags_its_members_in_order_once()
    {
        // A has no tag, B has Tag(5), C is an instance property, D is static, and E is computed.
        var code = Lines("record R(int A, [Tag(5)] string B)", "{", "    public int C { get; set; }", "    public static int D { get; set; }", "    public int E => 1;", "}");

        // Tags are renumbered from 1 in declaration order, so B's Tag(5) becomes Tag(2). The
        // static D and the expression-bodied E get none.
        var marked = code.MarkBinarySerializable(0);

        Assert.Equal(Lines("[BinarySerializable]", "record R([Tag(1)] int A, [Tag(2)] string B)", "{", "    [Tag(3)] public int C { get; set; }", "    public static int D { get; set; }", "    public int E => 1;", "}"), marked);
        // Running the command again from a position inside the record leaves the text unchanged.
        Assert.Equal(marked, marked.MarkBinarySerializable(22));
    }

    [Fact]
    public void The_ctorp_snippet_assigns_every_property()
    {
        SyntaxNode Type(string code) => code.GetSyntaxTree().GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>().Single();

        // One property gives an expression-bodied constructor, with the parameter named by
        // lower-casing the property's first letter.
        Assert.Equal("public Foo(int count) => Count = count;", Type("class Foo { public int Count { get; set; } }").GetCtorpCode(HorizontalIndent.Level(1)));
        // Two get-only properties give a block body, and the computed Twice is skipped. At indent
        // level 1 the assignments sit at eight spaces and the closing brace at four.
        Assert.Equal(Lines("public Foo(int count, string name) {", "        Count = count;", "        Name = name;", "    }"),
            Type("class Foo { public int Count { get; } public string Name { get; } public int Twice => Count * 2; }").GetCtorpCode(HorizontalIndent.Level(1)));
    }

    [Fact]
    public void Named_parameters_go_on_one_line_for_one_parameter_and_a_line_each_for_several()
    {
        var compilation = CSharpCompilation.Create("A", ["class C { void M(int first, string second) { } void N(int only) { } }".GetSyntaxTree()]);
        IList<IParameterSymbol> Parameters(string method) => compilation.GetTypeByMetadataName("C")!.GetMembers(method).OfType<IMethodSymbol>().Single().Parameters;

        // A single parameter stays inline. With several, each starts a new line at level 2 (eight
        // spaces), and they are joined by ", ".
        Assert.Equal("only: ", Parameters("N").GetNamedParametersCode(HorizontalIndent.Level(2)));
        Assert.Equal(Environment.NewLine + "        first: , " + Environment.NewLine + "        second: ", Parameters("M").GetNamedParametersCode(HorizontalIndent.Level(2)));
    }

    [Fact]
    public void Named_argument_names_and_method_names_are_classified()
    {
        var code = "class C { void M(int a) { M(a: 1); } }";
        var root = code.GetSyntaxTree().GetRoot();

        var classifications = root.GetEditorClassifications(root.FullSpan).Select(span => span.ClassificationType + " " + code.Substring(span.TextSpan.Start, span.TextSpan.Length));

        // The named argument's classification includes its colon.
        Assert.Equal(["CalsaLia - Method Name M", "CalsaLia - Named Parameter a:"], classifications);
    }

    [Fact]
    public void Tab_after_a_text_shortcut_replaces_it_with_its_expansion()
    {
        var editor = Editor("x = dt;", 6);
        var shortcuts = new Dictionary<string, TextShortcutExpansion> { ["dt"] = new("DateTime.Now", 8) };

        // The caret at 6 sits right after "dt". The replacement starts at 4, and the expansion's
        // offset 8 puts the caret at 4 + 8 = 12.
        var result = TextEditorCommandFunctions.ExecuteExpandTextShortcut(new EditorCommandInput(4, Guid.Empty, IntPtr.Zero), editor, shortcuts);

        Assert.Equal(TextEditorCommandResult.Stop, result);
        Assert.Equal("x = DateTime.Now;", editor.Text);
        Assert.Equal(12, editor.CaretPosition);
    }

    [Fact]
    public void Enter_in_a_view_without_a_syntax_tree_is_passed_on()
    {
        var editor = Editor("<p>@Model.Name</p>", 3, "/solution/Index.cshtml");

        // With no syntax tree to align against, the handler returns Continue so the key is handled
        // elsewhere.
        Assert.Equal(TextEditorCommandResult.Continue, TextEditorCommandFunctions.ExecuteCorrectMethodAlignment(new EditorCommandInput(3, Guid.Empty, IntPtr.Zero), editor));
    }

    [Fact]
    public void Going_to_the_opening_character_visits_every_opener()
    {
        var editor = Editor("f((x", 4);
        // Each call moves the caret to the previous unmatched opener: from 4 to the "(" at 3, then
        // to 2. With none left, the call returns Continue.
        var input = new EditorCommandInput(267, Guid.Empty, IntPtr.Zero);

        Assert.Equal(TextEditorCommandResult.Stop, TextEditorCommandFunctions.ExecuteGoToOpeningCharacter(input, editor));
        Assert.Equal(3, editor.CaretPosition);
        Assert.Equal(TextEditorCommandResult.Stop, TextEditorCommandFunctions.ExecuteGoToOpeningCharacter(input, editor));
        Assert.Equal(2, editor.CaretPosition);
        Assert.Equal(TextEditorCommandResult.Continue, TextEditorCommandFunctions.ExecuteGoToOpeningCharacter(input, editor));
    }

    [Fact]
    public void Camel_humps_match_word_starts_of_a_file_name()
    {
        // "rtw" matches the word starts R, T and W at 0, 6 and 10. "vt" fails because "v" starts
        // no word.
        Assert.True("ReviewToolWindow.cs".TryMatchCamelHumps("rtw", out var match));
        Assert.Equal([0, 6, 10], match.Indices);
        Assert.False("ReviewToolWindow.cs".TryMatchCamelHumps("vt", out _));
    }
}
