/*
 * Adds the missing arms of a C# switch expression, or the missing cases of a switch statement, at
 * the caret. Roslyn is used to find which enum members or implementing types the existing labels
 * do not yet cover. TryGetFillOutSwitchEdits finds the switch, collects the symbols its patterns
 * or labels handle, and removes them from all candidates. It then formats one arm or case per
 * remaining symbol, adds a throwing default when no catch-all exists, and returns text edits
 * positioned against the unchanged source. The editor command applies those edits to the buffer
 * and moves the caret to the first generated placeholder, while the string overload applies them
 * to plain text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;

namespace DorbeFen
{
    public static class FillOutSwitchFunctions
    {
        /// <summary>
        /// Must match the tail that GetSwitchExpressionArm appends to each generated arm, because
        /// TryGetFirstEmptyCasePosition finds the caret target by searching for this text; a
        /// default arm reads "=&gt; throw" and so never matches.
        /// </summary>
        private const string EmptyArmExpressionMarker = "=> ,";
        /// <summary>
        /// Placeholder body of every generated statement case and also the caret search marker, so
        /// the default case, whose body is a throw, is never selected.
        /// </summary>
        private const string EmptyCaseBodyMarker = "break;";

        /// <summary>
        /// Returns Continue whenever nothing applies, so the command falls through to other
        /// handlers, and Stop once the switch was filled.
        /// </summary>
        public static TextEditorCommandResult ExecuteFillOutSwitch(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure(nameof(ExecuteFillOutSwitch)))
            {
                if (VisualStudio.IsRazorFile(editor))
                {
                    return TextEditorCommandResult.Continue;
                }

                SemanticModel semanticModel = VisualStudio.GetSemanticModel(editor.CaretSnapshotPoint);
                if (semanticModel == null || !semanticModel.TryGetFillOutSwitchEdits(editor.CaretPosition, out var edits))
                {
                    return TextEditorCommandResult.Continue;
                }

                // All replacements go into one buffer edit, so every span, computed against the
                // text before any change, is applied to that same snapshot.
                using (var textEdit = editor.TextView.TextBuffer.CreateEdit())
                {
                    foreach ((TextSpan span, string replacement) in edits)
                    {
                        textEdit.Replace(RoslynFunctions.GetSnapshotSpan(span, editor.Snapshot), replacement);
                    }

                    textEdit.Apply();
                }

                // Edit offsets refer to the text before the edit; TryGetFirstEmptyCasePosition
                // shifts them by the length change of earlier edits to land on the first
                // placeholder. When only a default arm or case was added there is no placeholder
                // and the caret stays where it was.
                if (TryGetFirstEmptyCasePosition(edits, out var firstCurly))
                {
                    editor.Caret.MoveTo(new SnapshotPoint(editor.Snapshot, firstCurly));
                }

                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// Text-only counterpart of the editor command; it throws when the caret is not in a switch
        /// or nothing is missing.
        /// </summary>
        public static string FillOutSwitch(this string code, int caretPosition)
        {
            SemanticModel semanticModel = RoslynFunctions.GetSingleTreeSemanticModel(RoslynFunctions.GetSyntaxTree(code));
            if (!semanticModel.TryGetFillOutSwitchEdits(caretPosition, out var edits))
            {
                throw new InvalidOperationException("No fillable switch found at the caret position");
            }

            // Applied from last to first, so each edit's start, measured in the original text, is
            // not moved by an edit earlier in the text. When the comma and the new arms share a
            // position, reversing also puts the comma before the arms.
            foreach ((TextSpan span, string replacement) in edits.Reverse())
            {
                code = code.Remove(span.Start, span.Length).Insert(span.Start, replacement);
            }

            return code;
        }

        public static bool TryGetFillOutSwitchEdits(
            this SemanticModel semanticModel,
            int caretPosition,
            out ImmutableList<(TextSpan Span, string Replacement)> edits)
        {
            edits = null;
            // Returns false when the caret is not inside a switch; otherwise the node is either a
            // switch expression or, by the cast below, a switch statement.
            if (!RoslynFunctions.TryGetSwitchNode(semanticModel.SyntaxTree, caretPosition, out SyntaxNode switchNode))
            {
                return false;
            }

            if (switchNode is SwitchExpressionSyntax switchExpression)
            {
                return semanticModel.TryGetSwitchExpressionEdits(switchExpression, out edits);
            }

            return semanticModel.TryGetSwitchStatementEdits((SwitchStatementSyntax)switchNode, out edits);
        }

        private static bool TryGetSwitchExpressionEdits(
            this SemanticModel semanticModel,
            SwitchExpressionSyntax switchExpression,
            out ImmutableList<(TextSpan Span, string Replacement)> edits)
        {
            edits = null;
            // An expression whose type cannot be determined yields no edits.
            ITypeSymbol governingType = semanticModel.GetTypeInfo(switchExpression.GoverningExpression).Type?.UnwrapNullable();
            if (governingType == null)
            {
                return false;
            }

            string caseIndent = switchExpression.GetCaseIndent();
            List<string> newArms = semanticModel.GetMissingCaseSymbols(
                    governingType,
                    switchExpression.GetHandledArmSymbols(semanticModel))
                .Select(symbol => caseIndent + symbol.GetSwitchExpressionArm(semanticModel, switchExpression.SpanStart))
                .ToList();

            // A discard or var arm already catches every value, so a throwing "_" arm is appended
            // only when neither exists.
            if (!switchExpression.HasDefaultArm())
            {
                newArms.Add(caseIndent + switchExpression.GetDefaultArm(governingType));
            }

            // Nothing is missing and a catch-all exists, so the switch is left untouched and the
            // command falls through.
            if (newArms.Count == 0)
            {
                return false;
            }

            // The comma edit comes first because it lies before the close brace, which keeps the
            // list in ascending position order, as the caret search expects.
            edits = switchExpression.GetMissingCommaEdits()
                .Concat(switchExpression.GetInsertCaseEdits(switchExpression.OpenBraceToken, switchExpression.CloseBraceToken, newArms))
                .ToImmutableList();

            return true;
        }

        private static bool TryGetSwitchStatementEdits(
            this SemanticModel semanticModel,
            SwitchStatementSyntax switchStatement,
            out ImmutableList<(TextSpan Span, string Replacement)> edits)
        {
            edits = null;
            ITypeSymbol governingType = semanticModel.GetTypeInfo(switchStatement.Expression).Type?.UnwrapNullable();
            if (governingType == null)
            {
                return false;
            }

            string caseIndent = switchStatement.GetCaseIndent();
            // Each missing symbol becomes a whole case section that carries its own indent and a
            // break placeholder, whereas arms have their indent prefixed in the Select.
            List<string> newCases = semanticModel.GetMissingCaseSymbols(
                    governingType,
                    switchStatement.GetHandledCaseSymbols(semanticModel))
                .Select(symbol => symbol.GetSwitchStatementCase(semanticModel, switchStatement, caseIndent))
                .ToList();

            if (!switchStatement.HasDefaultCase())
            {
                newCases.Add(switchStatement.GetDefaultCase(governingType, caseIndent));
            }

            if (newCases.Count == 0)
            {
                return false;
            }

            // Statements need no comma edit, since sections are not separated by commas.
            edits = switchStatement.GetInsertCaseEdits(switchStatement.OpenBraceToken, switchStatement.CloseBraceToken, newCases)
                .ToImmutableList();

            return true;
        }

        private static IEnumerable<ISymbol> GetMissingCaseSymbols(
            this SemanticModel semanticModel,
            ITypeSymbol governingType,
            IEnumerable<ISymbol> handledSymbols)
        {
            // Symbol equality, not reference equality, decides whether a candidate is already
            // covered.
            var handled = handledSymbols.ToHashSet(SymbolEqualityComparer.Default);
            // For an enum the candidates are its fields, that is its members; for any other type
            // they are whatever GetImplementations returns from the compilation. Candidate order
            // sets the order of the generated arms or cases.
            IEnumerable<ISymbol> missingCaseSymbols = governingType.TypeKind == TypeKind.Enum
                ? ((INamespaceOrTypeSymbol)governingType).GetMembers().OfType<IFieldSymbol>()
                : RoslynFunctions.GetImplementations(semanticModel.Compilation, governingType).Cast<ISymbol>();

            return missingCaseSymbols.Where(symbol => !handled.Contains(symbol));
        }

        private static IEnumerable<ISymbol> GetHandledArmSymbols(
            this SwitchExpressionSyntax switchExpression,
            SemanticModel semanticModel)
        {
            foreach (PatternSyntax pattern in switchExpression.Arms.Select(arm => arm.Pattern))
            {
                // A constant pattern naming a field, such as "Color.Red", marks that field as
                // handled, and the continue skips the type check for it.
                if (pattern is ConstantPatternSyntax constantPattern &&
                    semanticModel.GetSymbolInfo(constantPattern.Expression).Symbol is IFieldSymbol enumMember)
                {
                    yield return enumMember;
                    continue;
                }

                // Otherwise the pattern's type, when GetPatternType finds one, marks that type as
                // handled; for example "Circle c" marks Circle. A discard contributes nothing
                // here.
                TypeSyntax typeSyntax = RoslynFunctions.GetPatternType(pattern);
                if (typeSyntax != null && semanticModel.GetTypeInfo(typeSyntax).Type is ITypeSymbol patternType)
                {
                    yield return patternType;
                }
            }
        }

        private static IEnumerable<ISymbol> GetHandledCaseSymbols(
            this SwitchStatementSyntax switchStatement,
            SemanticModel semanticModel)
        {
            foreach (SwitchLabelSyntax label in switchStatement.Sections.SelectMany(section => section.Labels))
            {
                // Classic "case Color.Red:" labels are matched like constant patterns, and pattern
                // labels are matched by their type.
                if (label is CaseSwitchLabelSyntax caseLabel &&
                    semanticModel.GetSymbolInfo(caseLabel.Value).Symbol is IFieldSymbol enumMember)
                {
                    yield return enumMember;
                    continue;
                }

                if (label is CasePatternSwitchLabelSyntax patternLabel &&
                    RoslynFunctions.GetPatternType(patternLabel.Pattern) is TypeSyntax typeSyntax &&
                    semanticModel.GetTypeInfo(typeSyntax).Type is ITypeSymbol patternType)
                {
                    yield return patternType;
                }
            }
        }

        private static string GetSwitchExpressionArm(this ISymbol symbol, SemanticModel semanticModel, int position)
        {
            // Minimal display strings are taken at the switch position, so names are shortened as
            // far as the usings in scope allow. Example: an enum member gives "Color.Red => ," and
            // a type Circle gives "Circle circle => ,".
            return symbol switch
            {
                IFieldSymbol field => field.ToMinimalDisplayString(semanticModel, position) + " => ,",
                INamedTypeSymbol type => type.ToMinimalDisplayString(semanticModel, position) + " " + type.Name.GetPatternVariableName() + " => ,",
                _ => throw new InvalidOperationException($"Unexpected switch case symbol {symbol}"),
            };
        }

        private static string GetSwitchStatementCase(
            this ISymbol symbol,
            SemanticModel semanticModel,
            SwitchStatementSyntax switchStatement,
            string caseIndent)
        {
            string label = symbol switch
            {
                IFieldSymbol field => field.ToMinimalDisplayString(semanticModel, switchStatement.SpanStart),
                INamedTypeSymbol type => type.ToMinimalDisplayString(semanticModel, switchStatement.SpanStart) + " " + type.Name.GetPatternVariableName(),
                _ => throw new InvalidOperationException($"Unexpected switch case symbol {symbol}"),
            };

            // Produces two lines: "case Color.Red:" at the case indent, then the break placeholder
            // one GetIndentString(1) deeper.
            return caseIndent + "case " + label + ":" + Environment.NewLine +
                   caseIndent + RoslynFunctions.GetIndentString(1) + EmptyCaseBodyMarker;
        }

        private static bool HasDefaultArm(this SwitchExpressionSyntax switchExpression)
        {
            return switchExpression.Arms.Any(arm => arm.Pattern is DiscardPatternSyntax or VarPatternSyntax);
        }

        /// <summary>
        /// A default label, or a pattern label with a discard or var pattern, counts as a
        /// catch-all.
        /// </summary>
        private static bool HasDefaultCase(this SwitchStatementSyntax switchStatement)
        {
            return switchStatement.Sections
                .SelectMany(section => section.Labels)
                .Any(label => label is DefaultSwitchLabelSyntax ||
                              label is CasePatternSwitchLabelSyntax { Pattern: DiscardPatternSyntax or VarPatternSyntax });
        }

        private static string GetDefaultArm(this SwitchExpressionSyntax switchExpression, ITypeSymbol governingType)
        {
            // Ends with a comma like the generated member arms, so every inserted line is a
            // complete, separated arm.
            return "_ => throw new NotImplementedException(" +
                   switchExpression.GoverningExpression.GetDefaultExceptionMessage(governingType) +
                   "),";
        }

        private static string GetDefaultCase(this SwitchStatementSyntax switchStatement, ITypeSymbol governingType, string caseIndent)
        {
            return caseIndent + "default:" + Environment.NewLine +
                   caseIndent + RoslynFunctions.GetIndentString(1) + "throw new NotImplementedException(" +
                   switchStatement.Expression.GetDefaultExceptionMessage(governingType) +
                   ");";
        }

        private static string GetDefaultExceptionMessage(this ExpressionSyntax governingExpression, ITypeSymbol governingType)
        {
            // The governing expression is spliced in as source text. Example: for a non-enum
            // "shape" the argument is "shape.GetType().Name", and for an enum "color" it is
            // "color.ToString()".
            return governingType.TypeKind == TypeKind.Enum
                ? governingExpression + ".ToString()"
                : governingExpression + ".GetType().Name";
        }

        private static IEnumerable<(TextSpan Span, string Replacement)> GetMissingCommaEdits(this SwitchExpressionSyntax switchExpression)
        {
            SeparatedSyntaxList<SwitchExpressionArmSyntax> arms = switchExpression.Arms;
            // Fewer separators than arms means the last arm has no trailing comma. For example, "A
            // => 1, B => 2" has two arms and one separator, so a comma is inserted right after
            // "2", ahead of the new arms.
            if (arms.Count > 0 && arms.SeparatorCount < arms.Count)
            {
                yield return (new TextSpan(arms.Last().Span.End, 0), ",");
            }
        }

        private static IEnumerable<(TextSpan Span, string Replacement)> GetInsertCaseEdits(
            this SyntaxNode switchNode,
            SyntaxToken openBrace,
            SyntaxToken closeBrace,
            IReadOnlyList<string> cases)
        {
            var text = switchNode.SyntaxTree.GetText();
            // Every case, including the last, ends with a newline.
            string newCaseText = string.Concat(cases.Select(switchCase => switchCase + Environment.NewLine));
            TextLine closeBraceLine = text.Lines.GetLineFromPosition(closeBrace.SpanStart);

            // When both braces are on one line, the new cases go on lines of their own before the
            // close brace, which moves to its own line, indented like the switch line. What is
            // between the braces stays.
            if (closeBraceLine.LineNumber == text.Lines.GetLineFromPosition(openBrace.SpanStart).LineNumber)
            {
                // The leading newline starts the first case on a fresh line, and the switch-line
                // indent placed after the last case's newline indents the close brace that
                // follows.
                yield return (new TextSpan(closeBrace.SpanStart, 0),
                    Environment.NewLine + newCaseText + switchNode.GetSwitchLineIndent());
                yield break;
            }

            // With the braces on separate lines, inserting at the start of the close brace's line
            // puts the new cases just above it, and the last case's newline keeps the brace on its
            // own line.
            yield return (new TextSpan(closeBraceLine.Start, 0), newCaseText);
        }

        private static string GetCaseIndent(this SyntaxNode switchNode)
        {
            // One indent unit deeper than the line holding the switch; for an expression that is
            // the line where the governing expression starts, such as "return x switch".
            return switchNode.GetSwitchLineIndent() + RoslynFunctions.GetIndentString(1);
        }

        private static string GetSwitchLineIndent(this SyntaxNode switchNode)
        {
            TextLine line = switchNode.SyntaxTree.GetText().Lines.GetLineFromPosition(switchNode.SpanStart);
            // Takes the leading whitespace of that line, so tabs or spaces are reproduced as
            // written.
            return line.ToString().Substring(0, RoslynFunctions.GetIndentLength(line));
        }

        public static bool TryGetFirstEmptyCasePosition(
            this IReadOnlyList<(TextSpan Span, string Replacement)> edits,
            out int result)
        {
            // Running total of how far the edits before the current one have shifted the text;
            // adding it turns an original-text offset into a post-edit offset, which only holds
            // because edits arrive in ascending order.
            var lengthDifference = 0;
            foreach ((TextSpan span, string replacement) in edits)
            {
                int arrowIndex = replacement.IndexOf(EmptyArmExpressionMarker);
                if (arrowIndex >= 0)
                {
                    // Points just after "=> ", where the arm's expression is to be typed. Example:
                    // a comma edit (+1) followed by an insertion at 100 whose text is "    Red =>
                    // ," gives 100 + 1 + 8 + 3 = 112.
                    result = span.Start + lengthDifference + arrowIndex + "=> ".Length;
                    return true;
                }

                int breakIndex = replacement.IndexOf(EmptyCaseBodyMarker);
                if (breakIndex >= 0)
                {
                    // For statements the caret lands at the start of the "break;" placeholder.
                    result = span.Start + lengthDifference + breakIndex;
                    return true;
                }

                lengthDifference += replacement.Length - span.Length;
            }

            result = 0;
            return false;
        }

        public static string GetPatternVariableName(this string typeName)
        {
            var lastUpperCaseIndex = 0;
            // Scans right to left for the last uppercase letter that follows a non-uppercase one,
            // so the variable is named after the type's last word; index 0 is never tested.
            // "RedCircle" gives "circle" and "XmlHTTP" gives "http". In "HTTPRequest" the "R"
            // follows an uppercase "P", so the whole name "httprequest" is used.
            for (int i = typeName.Length - 1; i > 0; i--)
            {
                if (char.IsUpper(typeName[i]) && !char.IsUpper(typeName[i - 1]))
                {
                    lastUpperCaseIndex = i;
                    break;
                }
            }

            string newVariableName = typeName.Substring(lastUpperCaseIndex).ToLowerInvariant();
            // Reserved words are escaped with "@"; for example, a type named Event yields
            // "@event".
            return SyntaxFacts.GetKeywordKind(newVariableName) == SyntaxKind.None ? newVariableName : "@" + newVariableName;
        }
    }
}
