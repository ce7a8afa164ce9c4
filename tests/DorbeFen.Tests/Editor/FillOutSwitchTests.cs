/*
 * Tests FillOutSwitch, which takes source text and the position of a switch and adds the cases
 * that switch is missing. For an enum these are the absent members in declaration order, followed
 * by a default that throws NotImplementedException with the switched value. For an interface there
 * is one typed pattern per concrete implementing class. Results are converted from CRLF to LF
 * before comparison, since generated lines may use the platform's line breaks. A one-line switch
 * gets its new arms on lines of their own, and a switch that already handles everything makes the
 * call throw.
 */
using System;
using Xunit;

namespace DorbeFen.Tests.Editor;

public class FillOutSwitchTests
{
    private const string Color = "enum Color { Red, Green, Blue }\n";

    /// <summary>
    /// The position of the first "switch", found by ordinal search, tells FillOutSwitch which
    /// switch to fill.
    /// </summary>
    private static string FillOut(string code) => code.FillOutSwitch(code.IndexOf("switch", StringComparison.Ordinal));

    [Fact]
    public void An_enum_switch_statement_gets_the_missing_cases_and_a_default()
    {
        Assert.Equal(
            Color + "class C { void M(Color c) {\n    switch (c)\n    {\n        case Color.Red:\n            break;\n" +
            "        case Color.Green:\n            break;\n        case Color.Blue:\n            break;\n" +
            "        default:\n            throw new NotImplementedException(c.ToString());\n    }\n} }",
            FillOut(Color + "class C { void M(Color c) {\n    switch (c)\n    {\n        case Color.Red:\n            break;\n    }\n} }").Replace("\r\n", "\n"));
    }

    [Fact]
    public void An_enum_switch_expression_gets_a_comma_and_the_missing_arms()
    {
        // The existing last arm "Color.Red => 1" has no trailing comma, so one is added. The new
        // arms are left with nothing after "=>".
        Assert.Equal(
            Color + "class C { int M(Color c) {\n    return c switch\n    {\n        Color.Red => 1,\n        Color.Green => ,\n        Color.Blue => ,\n" +
            "        _ => throw new NotImplementedException(c.ToString()),\n    };\n} }",
            FillOut(Color + "class C { int M(Color c) {\n    return c switch\n    {\n        Color.Red => 1\n    };\n} }").Replace("\r\n", "\n"));
    }

    [Fact]
    public void A_switch_on_an_interface_gets_a_case_for_each_concrete_implementation()
    {
        // Base is abstract, so only Circle and Square get cases, each with a variable named by
        // lower-casing the type's first letter.
        var filled = FillOut("interface IShape {} abstract class Base : IShape {} class Circle : Base {} class Square : IShape {}\n" +
                             "class C { void M(IShape s) {\n    switch (s)\n    {\n    }\n} }");

        Assert.Contains("case Circle circle:", filled);
        Assert.Contains("case Square square:", filled);
        Assert.DoesNotContain("case Base", filled);
    }

    [Fact]
    public void A_switch_on_one_line_keeps_its_arms()
    {
        Assert.Equal(
            Color + "class C { void M(Color c) { switch (c) { case Color.Red: break; \n    case Color.Green:\n        break;\n    case Color.Blue:\n        break;\n" +
            "    default:\n        throw new NotImplementedException(c.ToString());\n} } }",
            FillOut(Color + "class C { void M(Color c) { switch (c) { case Color.Red: break; } } }").Replace("\r\n", "\n"));
        Assert.Contains("{ Color.Red => 1, \n    Color.Green => ,", FillOut(Color + "class C { int M(Color c) => c switch { Color.Red => 1 }; }").Replace("\r\n", "\n"));
    }

    [Fact]
    public void A_switch_that_handles_everything_has_nothing_to_fill()
    {
        // Every member and the discard are present, so there is nothing to add and
        // InvalidOperationException is thrown.
        Assert.Throws<InvalidOperationException>(() => FillOut(Color + "class C { int M(Color c) => c switch { Color.Red => 1, Color.Green => 2, Color.Blue => 3, _ => 0 }; }"));
    }
}
