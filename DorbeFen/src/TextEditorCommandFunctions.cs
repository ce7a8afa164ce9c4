/*
 * Implements keystroke commands for C# and Razor editor views. Each Execute method checks the
 * typed key, the caret and the Roslyn syntax around it, then edits the buffer or moves the caret.
 * It returns Stop when it has consumed the key and Continue otherwise, and it times itself under
 * its own name with PerformanceLogFunctions.Measure. The string-based helpers
 * (GetAutoCompleteInsertions, ConvertToExpressionBody, MarkBinarySerializable) build their edits
 * with the same routines as the buffer handlers, so plain text and the live view get identical
 * output. The parameter helpers gather candidate overloads at the caret and pick the longest
 * parameter list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorbeFen
{
    public static class TextEditorCommandFunctions
    {
        /// <summary>
        /// On Enter at a type or member declaration, or inside an incomplete member, inserts a
        /// newline plus the current line's indent itself. Returning Stop means only this newline
        /// and indent are applied. Razor files are excluded.
        /// </summary>
        public static TextEditorCommandResult ExecuteCorrectMethodAlignment(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteCorrectMethodAlignment"))
            {
                if (!input.IsEnter || VisualStudio.IsRazorFile(editor) || !IsNodeOfInterest())
                {
                    return TextEditorCommandResult.Continue;
                }

                var sb = new StringBuilder();
                sb.AppendLine();
                // Reuses the caret line's own indent, so the new line lines up with the
                // declaration instead of getting any extra indentation.
                Indentation.AppendIndent(sb, editor.CaretSnapshotPoint.GetLineIndent());

                VisualStudio.InsertText(editor.TextView, editor.CaretPosition, sb.ToString());
                return TextEditorCommandResult.Stop;
            }

            // Local function that captures editor. It is true when the node at the caret is a
            // declaration, or when the node or one of its ancestors is an IncompleteMemberSyntax,
            // which covers a half-typed member that does not yet parse as a declaration.
            bool IsNodeOfInterest()
            {
                if (!editor.CaretSnapshotPoint.TryGetNode(out var node))
                {
                    return false;
                }
                if (node is BaseTypeDeclarationSyntax || node is MemberDeclarationSyntax)
                {
                    return true;
                } 
                if (node.ContainsParentOrSelf(parent => parent is IncompleteMemberSyntax))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Moves the caret onto the next character from ClosingBracketCharacters. It returns
        /// Continue when none is found, so the key is not swallowed.
        /// </summary>
        public static TextEditorCommandResult ExecuteGoToClosingCharacter(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteGoToClosingCharacter"))
            {
                return editor.TryMoveForwardToCharacter(ClosingBracketCharacters) ? 
                    TextEditorCommandResult.Stop : 
                    TextEditorCommandResult.Continue;
            }
        }

        /// <summary>
        /// Mirror of ExecuteGoToClosingCharacter: moves the caret to just after the previous
        /// character from OpeningBracketCharacters.
        /// </summary>
        public static TextEditorCommandResult ExecuteGoToOpeningCharacter(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteGoToOpeningCharacter"))
            {
                return editor.TryMoveBackwardToCharacter(OpeningBracketCharacters) ? 
                    TextEditorCommandResult.Stop :
                    TextEditorCommandResult.Continue;
            }
        }

        /// <summary>
        /// Inserts the closing characters for every opener left unclosed before the caret. It
        /// always returns Stop, even when nothing is inserted.
        /// </summary>
        public static TextEditorCommandResult ExecuteAutoCompleteUnclosedBracket(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteAutoCompleteUnclosedBracket"))
            {
                // Insertions are applied one at a time in yield order. This matches
                // GetAutoCompleteInsertions, whose positions already include the shift from
                // earlier insertions.
                foreach (var (position, character) in editor.Text.GetAutoCompleteInsertions(editor.CaretPosition))
                {
                    VisualStudio.InsertText(editor.TextView, position, character.ToString());
                }
                
                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// cursorPosition must lie in 0..text.Length or Substring throws. Example: for "f(a[b" +
        /// ")" with the caret after b, the stack holds '(' and '['. The ')' after the caret matches
        /// '(', so ']' is yielded at the caret and '(' is popped, giving "f(a[b])". Closers still
        /// unmatched at the end are appended after the text.
        /// </summary>
        public static IEnumerable<(int position, char character)> GetAutoCompleteInsertions(this string text, int cursorPosition)
        {
            var textBeforeCursor = text.Substring(0, cursorPosition);
            var textAfterCursor = text.Substring(cursorPosition);

            // The loops below treat the top of this stack as the innermost unclosed opener.
            var unclosedCharacters = textBeforeCursor.GetUnclosedCharacters().Reverse().ToStack();
            var insertedCharCount = 0;

            foreach (var (index, character) in textAfterCursor.WithIndex())
            {
                // A closer after the caret whose opener is not pending is skipped. The Contains
                // check also keeps the Peek loop from running the stack empty.
                if (character.IsClosingCharacter(out var openingCharacter) && unclosedCharacters.Contains(openingCharacter))
                {
                    // insertedCharCount turns the original index into a position in the text as it
                    // stands after the earlier insertions.
                    var nextCharPosition = cursorPosition + index + insertedCharCount;
                    // Every opener nested inside the matched one is closed right before the
                    // existing closer.
                    while (unclosedCharacters.Peek() != openingCharacter)
                    {
                        var unclosedCharacter = unclosedCharacters.Pop();
                        yield return (nextCharPosition, unclosedCharacter.GetClosingCharacter());
                        insertedCharCount++;
                        nextCharPosition++;
                    }
                    // Removes the opener that the existing closer already matches.
                    unclosedCharacters.Pop();
                }
            }

            // Openers left on the stack are closed at the very end of the text, again offset by
            // what was inserted earlier.
            var endPosition = text.Length + insertedCharCount;
            foreach (var unclosedCharacter in unclosedCharacters)
            {
                yield return (endPosition, unclosedCharacter.GetClosingCharacter());
                endPosition++;
            }
        }

        /// <summary>
        /// On backtick with the caret just before ')', appends the parameters not yet given in the
        /// call as named-argument stubs after the last argument. The caret is then placed after the
        /// first "name: ".
        /// </summary>
        public static TextEditorCommandResult ExecuteAppendMissingParameters(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteAppendMissingParameters"))
            {
                if (!input.IsBacktick)
                {
                    return TextEditorCommandResult.Continue;
                }

                // For performance reasons
                if (VisualStudio.TryGetCaretPrecedingChar(editor.TextView, out var precedingChar) && precedingChar == '.')
                {
                    return TextEditorCommandResult.Continue;
                }

                if (VisualStudio.TryGetCaretSucceedingChar(editor.TextView, out var succeedingChar) && succeedingChar == ')')
                {
                    // Computed before any edit, so the caret still sits inside the argument list
                    // being inspected.
                    var missingParameters = editor.GetMissingParameters().ToList();
                    if (missingParameters.Count == 0)
                    {
                        return TextEditorCommandResult.Continue;
                    }

                    var indent = editor.CaretSnapshotPoint.GetLineIndent();

                    // Builds "," followed by the indent, then the stubs. For one missing parameter
                    // the stubs are just "name: ", so the result is a comma, the indent and "name:
                    // ".
                    var insertion = Indentation.AppendIndent(new StringBuilder().Append(","), indent)
                        .Append(missingParameters.GetNamedParametersCode(indent))
                        .ToString();

                    int nextCaretPosition = editor.CaretPosition;
                    // Inserts right after the last non-whitespace character before the caret, so
                    // the comma attaches to the previous argument rather than to any whitespace.
                    VisualStudio.InsertText(editor.TextView, editor.TextView.GetPrecedingNonWhiteSpaceCharPosition() + 1, insertion);
                    // nextCaretPosition was read before the insert. Adding the offset of the first
                    // ':' plus 2 puts the caret right after the first "name: ".
                    editor.Caret.MoveTo(new SnapshotPoint(editor.Snapshot, nextCaretPosition + insertion.IndexOf(":") + ": ".Length));

                    return TextEditorCommandResult.Stop;
                }

                return TextEditorCommandResult.Continue;
            }
        }

        /// <summary>
        /// On backtick right after '(', fills an empty call with named stubs for every parameter of
        /// the longest candidate overload. The stubs are indented one level deeper than the caret
        /// line.
        /// </summary>
        public static TextEditorCommandResult ExecuteInsertAllNamedParameters(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteInsertAllNamedParameters"))
            {
                if (!input.IsBacktick)
                {
                    return TextEditorCommandResult.Continue;
                }

                if (VisualStudio.TryGetCaretPrecedingChar(editor.TextView, out var precedingChar) && precedingChar == '(')
                {
                    var missingParameters = editor.GetAllInsertingParameters().ToList();
                    if (missingParameters.Count == 0)
                    {
                        return TextEditorCommandResult.Continue;
                    }

                    var indent = editor.CaretSnapshotPoint.GetLineIndent();
                    // For several parameters each stub starts on its own line at
                    // indent.IncrementLevel(). A single parameter stays inline.
                    var insertion = missingParameters.GetNamedParametersCode(indent.IncrementLevel());

                    int nextCaretPosition = editor.CaretPosition;
                    VisualStudio.InsertText(editor.TextView, editor.TextView.GetPrecedingNonWhiteSpaceCharPosition() + 1, insertion);
                    // Same caret placement as in ExecuteAppendMissingParameters: just after the
                    // first "name: ".
                    editor.Caret.MoveTo(new SnapshotPoint(editor.Snapshot, nextCaretPosition + insertion.IndexOf(":") + ": ".Length));

                    return TextEditorCommandResult.Stop;
                }

                return TextEditorCommandResult.Continue;
            }
        }

        /// <summary>
        /// Characters that ExecuteOverstepClosingCharacter may step over. The set includes ';' and
        /// both quote kinds along with brackets.
        /// </summary>
        private static readonly char[] ClosingCharacters = { '\'', '"', ')', ']', '}', ';', '>' };
        /// <summary>
        /// When the typed closing character equals the character right after the caret, moves the
        /// caret past it instead of inserting a duplicate. Watch windows are excluded.
        /// </summary>
        public static TextEditorCommandResult ExecuteOverstepClosingCharacter(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteOverstepClosingCharacter"))
            {
                if (!(input.IsCharacterTyped && input.TryGetTypedChar(out var typedChar) && ClosingCharacters.Contains(typedChar)) ||
                    editor.TextView.IsWatchWindow())
                {
                    return TextEditorCommandResult.Continue;
                }

                if (!editor.TextView.TryGetCharUnderCaret(PositionAffinity.Successor, out var succeedingChar) ||
                    typedChar != succeedingChar || !ClosingCharacters.Contains(succeedingChar))
                {
                    return TextEditorCommandResult.Continue;
                }

                // Returning Stop after moving the caret keeps the typed character from also being
                // inserted.
                editor.TextView.Caret.MoveTo(editor.TextView.GetCaretSnapshotPoint().MoveNext());
                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// On Tab right after '{' inside a string literal token, turns the literal into an
        /// interpolated string by inserting '$' at the token start. For example, "a{ becomes $"a{.
        /// </summary>
        public static TextEditorCommandResult ExecuteSwitchToInterpolationString(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteSwitchToInterpolationString"))
            {
                var textView = editor.TextView;
                if (!input.IsTab || !textView.TryGetCharUnderCaret(PositionAffinity.Predecessor, out var precedingChar) || 
                    precedingChar != '{' || !textView.TryGetTokenUnderCaret(out var token) || !token.IsKind(SyntaxKind.StringLiteralToken))
                {
                    return TextEditorCommandResult.Continue;
                }

                // The token span comes from the syntax tree. MapToRazorFileIfAny translates it
                // into the view's own positions when that tree was generated from a Razor file.
                int openBraceTokenPosition = token.Span.MapToRazorFileIfAny(textView.TextSnapshot.GetSyntaxTree()).Start;
                textView.InsertText(openBraceTokenPosition, "$");

                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// On Tab after the word "ctorp" inside a class or struct, replaces the word with a
        /// constructor that takes and assigns every property that GetProperties returns. Razor
        /// files are skipped.
        /// </summary>
        public static TextEditorCommandResult ExecuteCtorpSnippet(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteCtorpSnippet"))
            {
                var textView = editor.TextView;
                if (!input.IsTab || textView.IsRazorFile() || !textView.TryGetSyntaxTree(out var syntaxTree))
                {
                    return TextEditorCommandResult.Continue;
                }

                var wordExtent = editor.TextView.GetWordUnderCaretExtent(PositionAffinity.Predecessor, editor.TextStructureNavigator);
                if (!wordExtent.IsSignificant)
                {
                    return TextEditorCommandResult.Continue;
                }

                if (wordExtent.GetText(editor.TextView) != "ctorp" ||
                    !syntaxTree.TryGetClassOrStructDeclarationNode(textView.GetCaretPosition(), out var classNode))
                {
                    return TextEditorCommandResult.Continue;
                }

                using (var edit = textView.TextBuffer.CreateEdit())
                {
                    // The indent of the line where the word starts becomes the base indent for the
                    // generated constructor's closing brace.
                    edit.Replace(wordExtent.Span, classNode.GetCtorpCode(wordExtent.Span.Start.GetIndent()));
                    edit.Apply();
                }

                return TextEditorCommandResult.Stop;
            }
        }
        
        /// <summary>
        /// In Razor files, typing a non-identifier character closes any open completion session. It
        /// still returns Continue, so the character itself is typed as usual.
        /// </summary>
        public static TextEditorCommandResult ExecuteDismissIntellisensePopup(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteDismissIntellisensePopup"))
            {
                if (!input.IsCharacterTyped || !input.TryGetTypedChar(out var typedChar) || 
                    typedChar.IsIdentifierChar() || !editor.IsRazorFile())
                {
                    return TextEditorCommandResult.Continue;
                }

                IAsyncCompletionSession session = editor.CompletionBroker.GetSession(editor.TextView);

                if (session != null && !session.IsDismissed)
                {
                    session.Dismiss();
                }
                return TextEditorCommandResult.Continue;
            }
        }


        /// <summary>
        /// On Tab, replaces the word before the caret with its expansion from textShortcuts, then
        /// puts the caret at expansion.CursorPosition within the new text.
        /// </summary>
        public static TextEditorCommandResult ExecuteExpandTextShortcut(EditorCommandInput input, TextEditor editor, IDictionary<string, TextShortcutExpansion> textShortcuts)
        {
            using (PerformanceLogFunctions.Measure("ExecuteExpandTextShortcut"))
            {
                if (!input.IsTab)
                {
                    return TextEditorCommandResult.Continue;
                }

                var wordExtent = editor.TextView.GetWordUnderCaretExtent(PositionAffinity.Predecessor, editor.TextStructureNavigator);
                if (!wordExtent.IsSignificant)
                {
                    return TextEditorCommandResult.Continue;
                }

                var word = wordExtent.GetText(editor.TextView);
                // The lookup matches the word exactly, with whatever key comparison the dictionary
                // was built with.
                if (!textShortcuts.TryGetValue(word, out var expansion))
                {
                    return TextEditorCommandResult.Continue;
                }

                // Captured before the edit. The replacement starts at this same position, so the
                // value still holds in the new snapshot. For example, expansion "foo();" with
                // CursorPosition 4 leaves the caret before ')'.
                var spanStartPosition = wordExtent.Span.Start.Position;
                using (var edit = editor.TextView.TextBuffer.CreateEdit())
	            {
		            edit.Replace(wordExtent.Span, expansion.Expansion);
                    edit.Apply();
	            }

                editor.Caret.MoveTo(new SnapshotPoint(editor.Snapshot, spanStartPosition + expansion.CursorPosition));

                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// Walks from the node under the caret outwards and converts the innermost block that
        /// qualifies. Its braces are replaced by " " plus the single-statement body.
        /// </summary>
        public static TextEditorCommandResult ExecuteConvertToExpressionBody(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteConvertToExpressionBody"))
            {
                if (editor.IsRazorFile() || !editor.TextView.TryGetSyntaxTree(out var syntaxTree))
                {
                    return TextEditorCommandResult.Continue;
                }

                if (!editor.TextView.TryGetNodeUnderCaret(out var caretNode))
                {
                    return TextEditorCommandResult.Continue;
                }

                foreach (var node in caretNode.AncestorsAndSelf())
                {
                    if (node is BlockSyntax block && block.CanConvertToSingleStatement())
                    {
                        editor.TextView.ReplaceText(block.GetTextSpan().GetSnapshotSpan(editor.Snapshot), 
                            " " + block.GetSingleStatementBody(editor));
                        return TextEditorCommandResult.Stop;
                    }
                }
                return TextEditorCommandResult.Continue;
            }
        }

        /// <summary>
        /// True only for a block holding exactly one statement. If the parent is a function, the
        /// statement itself must be allowed as a function body; otherwise the parent node decides
        /// whether it accepts a single-statement body. A block without a parent makes
        /// GetParentOrThrow throw.
        /// </summary>
        public static bool CanConvertToSingleStatement(this BlockSyntax block)
        {
            if (!block.IsSingleStatementBlock(out var statement))
            {
                return false;
            }

            var parentNode = block.GetParentOrThrow();
            if (parentNode.IsFunction())
            {
                return statement.CanBeFunctionSingleStatementBody();
            }
            return parentNode.SupportsSingleStatementBody();
        }

        public static string GetSingleStatementBody(this BlockSyntax block, TextEditor editor)
        {
            int indentLevel = block.OpenBraceToken.GetIndentLevel(editor.Snapshot);
            return block.GetSingleStatementBody(indentLevel);
        }

        /// <summary>
        /// Produces the text that replaces a one-statement block. braceIndentLevel is the indent
        /// level of '{', and the body goes one level deeper. Throws for a block that holds anything
        /// other than one statement.
        /// </summary>
        public static string GetSingleStatementBody(this BlockSyntax block, int braceIndentLevel)
        {
            if (!block.IsSingleStatementBlock(out var statement))
            {
                throw new InvalidOperationException($"Expecting a single statement block but was {block}");
            }

            var parentNode = block.GetParentOrThrow();
            if (parentNode.IsLambdaNode())
            {
                // Lambdas get the bare expression on the same line, without "return" and the
                // trailing semicolon.
                return statement is ReturnStatementSyntax { Expression: { } returned } ? returned.ToString() : statement.ToString().Trim().TrimEnd(";");
            }

            // Used by the function and other-parent branches. Lambdas stay on one line and never
            // need it.
            var indentString = braceIndentLevel.GetNextIndentString();
            if (parentNode.IsFunction())
            {
                // Example: "int F() { return 1; }" gives "=>", a newline, the deeper indent and
                // "1;". A statement that is not a return, such as "Do();", is used whole.
                var expression = statement is ReturnStatementSyntax returnStatement ?
                    returnStatement.Expression?.ToString() :
                    statement.ToString();
                return ("=>" + Environment.NewLine + indentString + expression).EnsureEndsWithSemicolon();
            }
            // For other parents, such as a statement body, the braces are dropped and the
            // statement moves to its own line one level deeper.
            return $"{Environment.NewLine}{indentString}{statement}";
        }

        /// <summary>
        /// Text-only counterpart of ExecuteConvertToExpressionBody. It converts the first
        /// qualifying block in DescendantNodes order, which lists outer blocks before inner ones.
        /// Throws when there is none.
        /// </summary>
        public static string ConvertToExpressionBody(this string code)
        {
            var codeTree = code.GetSyntaxTree();
            var codeSourceText = codeTree.GetText();
            var root = codeTree.GetRoot();

            foreach (var node in root.DescendantNodes())
            {
                if (node is BlockSyntax block && block.CanConvertToSingleStatement())
                {
                    var braceIndentLevel = block.OpenBraceToken.GetIndentLevel(codeSourceText);
                    var body = " " + block.GetSingleStatementBody(braceIndentLevel);

                    // Replaces from the end of the token before '{' through '}'. Whitespace or a
                    // newline between a signature and its brace disappears, leaving only the
                    // single space added to body.
                    var spanStartPosition = block.OpenBraceToken.GetPreviousToken().Span.End;
                    var spanEndPosition = block.CloseBraceToken.Span.End;
                    return code.Substring(0, spanStartPosition) + body + code.Substring(spanEndPosition);
                }
            }

            throw new InvalidOperationException($"No convertible block found in the code");
        }

        /// <summary>
        /// Adds [BinarySerializable] to the class or struct at the caret when missing, and
        /// renumbers or adds [Tag(n)] on its primary-constructor parameters and auto-properties.
        /// All changes are applied as one buffer edit.
        /// </summary>
        public static TextEditorCommandResult ExecuteMarkBinarySerializable(EditorCommandInput input, TextEditor editor)
        {
            using (PerformanceLogFunctions.Measure("ExecuteMarkBinarySerializable"))
            {
                if (editor.IsRazorFile() || !editor.TextView.TryGetSyntaxTree(out var syntaxTree) ||
                    !syntaxTree.TryGetClassOrStructDeclarationNode(editor.CaretPosition, out var classNode))
                {
                    return TextEditorCommandResult.Continue;
                }

                var spanAndEdits = classNode.GetBinarySerializableEdits().ToList();
                if (spanAndEdits.Count == 0)
                {
                    return TextEditorCommandResult.Continue;
                }

                using (var edit = editor.TextView.TextBuffer.CreateEdit())
                {
                    foreach (var (span, textEdit) in spanAndEdits)
                    {
                        // Every span refers to the snapshot the edit was created on, so the
                        // replacements do not need to be ordered or shifted.
                        edit.Replace(span.GetSnapshotSpan(editor.Snapshot), textEdit);
                    }
                    edit.Apply();
                }
                
                return TextEditorCommandResult.Stop;
            }
        }

        /// <summary>
        /// String version of ExecuteMarkBinarySerializable. Throws when caretPosition is not inside
        /// a class or struct declaration.
        /// </summary>
        public static string MarkBinarySerializable(this string code, int caretPosition)
        {
            if (!code.GetSyntaxTree().TryGetClassOrStructDeclarationNode(caretPosition, out var typeNode))
            {
                throw new InvalidOperationException($"No type declaration found at the caret position");
            }

            // The edits come in source order. Applying them from last to first keeps each earlier
            // span's offsets valid after the later text grows.
            foreach (var (span, textEdit) in typeNode.GetBinarySerializableEdits().Reverse())
            {
                code = code.Remove(span.Start, span.Length).Insert(span.Start, textEdit);
            }

            return code;
        }

        /// <summary>
        /// Yields insertions and replacements in source order. When the attribute is missing, the
        /// type attribute comes first, followed by its newline and the type line's indent, so the
        /// declaration keeps its position on the next line.
        /// </summary>
        public static IEnumerable<(TextSpan span, string textEdit)> GetBinarySerializableEdits(this SyntaxNode typeNode)
        {
            var typeDeclaration = (TypeDeclarationSyntax)typeNode.VerifyTypeDeclaration();

            if (!typeDeclaration.AttributeLists.HasAttribute("BinarySerializable"))
            {
                var position = typeDeclaration.GetPositionAfterAttributeLists();
                var statementIndent = position.GetIndentString(typeNode);
                yield return (new TextSpan(position, 0), $"[BinarySerializable]{Environment.NewLine}{statementIndent}");
            }

            // Tags are numbered from 1 in member order. Example: A [Tag(1)], B untagged, C
            // [Tag(5)] yields "[Tag(2)] " before B and replaces C's 5 with 3.
            int nextTag = 1;
            foreach (var (attributeLists, position) in typeDeclaration.GetTaggableMembers())
            {
                if (!attributeLists.TryGetAttribute("Tag", out var tagAttribute))
                {
                    yield return (new TextSpan(position, 0), $"[Tag({nextTag})] ");
                }
                else if (tagAttribute.TryGetSingleIntArgument(out var tag) && tag != nextTag)
                {
                    // Only the argument expression is replaced. A Tag whose argument is not a
                    // single int is left as it is, but it still uses up a number.
                    yield return (tagAttribute.ArgumentList.Arguments[0].Expression.Span, nextTag.ToString());
                }

                nextTag++;
            }
        }

        /// <summary>
        /// Lists tag targets in source order: primary-constructor parameters first, then
        /// auto-properties. Every other member is skipped.
        /// </summary>
        public static IEnumerable<(SyntaxList<AttributeListSyntax> attributeLists, int position)> GetTaggableMembers(this TypeDeclarationSyntax typeDeclaration)
        {
            if (typeDeclaration.ParameterList != null)
            {
                foreach (var parameter in typeDeclaration.ParameterList.Parameters)
                {
                    yield return (parameter.AttributeLists, parameter.GetPositionAfterAttributeLists());
                }
            }
            
            foreach (var classMember in typeDeclaration.Members)
            {
                if (classMember is PropertyDeclarationSyntax property && property.IsAutoProperty())
                {
                    yield return (property.AttributeLists, property.GetPositionAfterAttributeLists());
                }
            }
        }

        /// <summary>
        /// One parameter gives an inline "name: ". Several give one "name: " per line at indent,
        /// with ", " after each but the last. For a and b this is a newline, indent and "a: , ",
        /// then a newline, indent and "b: ".
        /// </summary>
        public static string GetNamedParametersCode(this IList<IParameterSymbol> parameters, HorizontalIndent indent)
        {
            var code = new StringBuilder();
            if (parameters.Count == 1)
            {
                code.Append(parameters[0].Name + ": ");
                return code.ToString();
            }

            foreach (var (index, parameter) in parameters.WithIndex())
            {
                Indentation.AppendIndent(code.AppendLine(), indent)
                    .Append(parameter.Name + ": ");
                if (index < parameters.Count - 1)
                {
                    code.Append(", ");
                }
            }
            return code.ToString();
        }

        /// <summary>
        /// Keeps only the parameter lists of candidate methods that contain every argument name
        /// already entered before the caret. It takes the longest of those lists and yields its
        /// parameters that have not been entered yet, in declaration order.
        /// </summary>
        public static IEnumerable<IParameterSymbol> GetMissingParameters(this TextEditor editor)
        {
            var point = editor.TextView.GetCaretSnapshotPoint();
            var enteredParameterNames = point.GetEnteredParameterNames().ToList();

            var unorderedMissingParameters = point.GetPossibleFunctionParameters()
                .Where(parameters => parameters.Count > 0 && parameters.Contains(enteredParameterNames))
                .ToList();

            // The Where above already dropped empty lists, so this only checks whether any
            // candidate list is left.
            if (unorderedMissingParameters.Count(parameters => parameters.Count > 0) == 0)
            {
                yield break;
            }

            // Example: with "a" entered, M(int a) and M(int a, int b, int c) both qualify. The
            // three-parameter list wins, so b and c are yielded.
            var missingParameters = unorderedMissingParameters.WithMaxValue(parameters => parameters.Count).First();
            foreach (var parameter in missingParameters)
            {
                if (!enteredParameterNames.Any(name => parameter.Name == name))
                {
                    yield return parameter;
                }
            }
        }

        /// <summary>
        /// Returns the longest non-empty parameter list among the candidate methods at the caret.
        /// It returns empty when there is no node under the caret or no candidate method takes
        /// parameters.
        /// </summary>
        public static IEnumerable<IParameterSymbol> GetAllInsertingParameters(this TextEditor editor)
        {
            if (!editor.TextView.TryGetNodeUnderCaret(out var _))
            {
                return Enumerable.Empty<IParameterSymbol>();
            }

            var point = editor.TextView.GetCaretSnapshotPoint();
            List<IList<IParameterSymbol>> possibleParametersList;
            using (PerformanceLogFunctions.Measure("GetPossibleFunctionParameters"))
            {
                possibleParametersList = point.GetPossibleFunctionParameters().Where(parameters => parameters.Count > 0).ToList();
            }

            if (possibleParametersList.Count(parameters => parameters.Count > 0) == 0)
            {
                return Enumerable.Empty<IParameterSymbol>();
            }

            return possibleParametersList.WithMaxValue(parameters => parameters.Count).First();
        }

        /// <summary>
        /// For each argument that ends at or before the point, yields the text of the last
        /// identifier token inside it. For example, "count: 3" yields "count" because the literal 3
        /// is not an identifier. Arguments with no identifier yield nothing.
        /// </summary>
        public static IEnumerable<string> GetEnteredParameterNames(this SnapshotPoint point)
        {
            var text = point.Snapshot.AsText();
            foreach (var arg in point.GetArgumentList().Arguments.Where(arg => arg.Span.End <= point.Position))
            {
                var namespaceParts = new List<string>();
                foreach (var part in arg.DescendantTokens().Where(token => token.IsKind(SyntaxKind.IdentifierToken)))
                {
                    namespaceParts.Add(text.ToString(part.Span));
                }

                if (namespaceParts.Count > 0)
                {
                    yield return namespaceParts.Last();
                }
            }
        }

        /// <summary>
        /// True when every name matches some parameter name. An empty names list returns true, so
        /// any list qualifies before any argument is typed.
        /// </summary>
        private static bool Contains(this IList<IParameterSymbol> parameters, IList<string> names)
        {
            foreach (var name in names)
            {
                if (!parameters.Any(parameter => parameter.Name == name))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Yields the parameter list of each candidate method at the point. Methods without
        /// parameters are left out.
        /// </summary>
        public static IEnumerable<IList<IParameterSymbol>> GetPossibleFunctionParameters(this SnapshotPoint point)
        {
            foreach (var methodSymbol in point.GetPossibleMethods().Where(c => c.Parameters.Any()))
            {
                yield return methodSymbol.Parameters;
            }
        }

        /// <summary>
        /// For exactly one property, builds a one-line expression-bodied constructor. Otherwise
        /// builds "public Name(Type param, ...) {", then one assignment per line at indent plus one
        /// level, then "}" at indent. Parameter names come from PascalCaseToCamelCase of each
        /// property name.
        /// </summary>
        public static string GetCtorpCode(this SyntaxNode classNode, HorizontalIndent indent)
        {
            classNode.VerifyTypeDeclaration();

            var code = new StringBuilder();
            code.Append("public " + classNode.GetChildIdentifierToken().ValueText + "(");

            var properties = classNode.GetProperties().ToList();
            if (properties.Count == 1)
            {
                var (name, type) = properties[0];
                code.Append($"{type} {Strings.PascalCaseToCamelCase(name)}) => {name} = {Strings.PascalCaseToCamelCase(name)};");
                return code.ToString();
            }

            foreach (var (index, (name, type)) in properties.WithIndex())
            {
                code.Append($"{type} {Strings.PascalCaseToCamelCase(name)}");
                if (index < properties.Count - 1)
                {
                    code.Append(", ");
                }
            }
            code.Append(") {");

            var bodyLevel = indent.IncrementLevel();
            foreach (var (name, _) in properties)
            {
                Indentation.AppendIndent(code.AppendLine(), bodyLevel);
                code.Append($"{name} = {Strings.PascalCaseToCamelCase(name)};");
            }
            Indentation.AppendIndent(code.AppendLine(), indent).Append("}");
            return code.ToString();
        }

        /// <summary>
        /// The search starts past the character under the caret when that character is already in
        /// the set. Otherwise repeated presses would stay on the same closer. The caret lands on
        /// the found character.
        /// </summary>
        public static bool TryMoveForwardToCharacter(this TextEditor editor, params char[] characters)
        {
            var snapshot = editor.Snapshot;
            var position = editor.CaretPosition;

            // Support current brace character.
            if (position < snapshot.Length && characters.Contains(snapshot[position]))
            {
                position++;
            }

            if (!snapshot.TryGetNextCharacterPosition(position, characters, out var positionFound))
            {
                return false;
            }

            editor.Caret.MoveTo(new SnapshotPoint(snapshot, positionFound));
            return true;
        }

        /// <summary>
        /// Looks at the character before the caret and skips it if it is in the set, so repeated
        /// presses keep moving back. The caret lands just after the found character.
        /// </summary>
        public static bool TryMoveBackwardToCharacter(this TextEditor editor, params char[] characters)
        {
            var snapshot = editor.Snapshot;
            var position = editor.CaretPosition - 1;

            // Support current brace character.
            if (position >= 0 && characters.Contains(snapshot[position]))
            {
                position--;
            }

            if (!snapshot.TryGetPreviousCharacterPosition(position, characters, out var positionFound))
            {
                return false;
            }

            // The +1 puts the caret inside the opener rather than before it.
            editor.Caret.MoveTo(new SnapshotPoint(snapshot, positionFound + 1));
            return true;
        }

        /// <summary>
        /// The quote characters appear in both sets, so a quote counts as both an opening and a
        /// closing target.
        /// </summary>
        private static readonly char[] OpeningBracketCharacters = { '(', '[', '{', '<', '\'', '"' };
        private static readonly char[] ClosingBracketCharacters = { ')', ']', '}', '>', '\'', '"' };

        /// <summary>
        /// Returns the leading whitespace of the line that contains position, in node's syntax
        /// tree. The indent length comes from GetIndentLength.
        /// </summary>
        private static string GetIndentString(this int position, SyntaxNode node)
        {
            var typeLine = node.SyntaxTree.GetText().Lines.GetLineFromPosition(position);
            return typeLine.ToString().Substring(0, typeLine.GetIndentLength());
        }
    }
}
