using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using EnvDTE;

namespace DorbeFen {

	public static class InsertClassIntoRazorCssFileFunctions {

		public static TextEditorCommandResult ExecuteInsertClassIntoRazorCssFile(EditorCommandInput input, TextEditor editor) {
			using (PerformanceLogFunctions.Measure(nameof(ExecuteInsertClassIntoRazorCssFile))) { // CoverageIgnore
				// Continue lets the editor handle the keystroke normally when the caret is not
				// inside a quoted string in a razor file.
				if (!editor.IsRazorFile() || !editor.Text.TryGetStringUnderCursor(editor.CaretPosition, out string classString)) {
					return TextEditorCommandResult.Continue;
				}
				List<string> classNames = classString.GetCssClassNames().ToList();
				if (classNames.Count == 0) {
					return TextEditorCommandResult.Continue;
				}
				// The DTE calls that follow must run on the UI thread.
				ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteInsertClassIntoRazorCssFile));
				DTE dte = (DTE)Package.GetGlobalService(typeof(DTE));
				Document activeDocument = dte.GetValidActiveDocument();
				Project project = activeDocument.GetContainingProject();
				// The css file is created when missing, so classes can be added to a component
				// that has no styles yet.
				RelativePath razorCssFilePath = activeDocument.FullName.GetRelativePath(project).CreateRazorCssFile(project);
				Window window = razorCssFilePath.OpenFile(project);
				if (window.Document.Object("TextDocument") is not TextDocument document) {
					return TextEditorCommandResult.Stop;
				}
				string oldCssContent = document.StartPoint.CreateEditPoint().GetText(document.EndPoint);
				string newCssContent = oldCssContent.InsertCssClasses(classNames, out int firstInsertedLine);
				if (firstInsertedLine == -1) {
					// No class was inserted, maybe a comment has the name of the class that wasn't found in the file.
					if (oldCssContent.TryGetCssClassPosition(classNames.First(), out int lineIndex, out int columnIndex)) {
						// Line and column are zero-based here; MoveToLineAndOffset is one-based,
						// so 1 is added to each.
						document.SetCursor(lineIndex + 1, columnIndex + 1);
					}
					return TextEditorCommandResult.Stop;
				}
				// The whole text is replaced in one edit, and KeepMarkers keeps the existing
				// markers in place.
				document.StartPoint.CreateEditPoint().ReplaceText(document.EndPoint, newCssContent, (int)vsEPReplaceTextOptions.vsEPReplaceTextKeepMarkers);
				window.Document.SelectLine(firstInsertedLine + 1);
				return TextEditorCommandResult.Stop;
			}
		}

		/// <summary>
		/// Gets the string value underneath the <paramref name="cursorPosition"/> in <paramref name="text"/>.
		/// </summary>
		/// <param name="text">Text of the source code.</param>
		/// <param name="cursorPosition">Current cusor position in the text.</param>
		/// <param name="result">Returns the string under the cursor or null if cursor wasn't inside a string.</param>
		/// <returns>Returns true if the cursor is inside a string.</returns>
		public static bool TryGetStringUnderCursor(this string text, int cursorPosition, out string result) {
			result = null;
			if (text.IsNullOrEmpty() || cursorPosition < 0 || cursorPosition > text.Length) {
				return false;
			}
			// The search is limited to the caret's line; for a caret at 0, the start is clamped so
			// LastIndexOf does not get -1.
			int lineStart = text.LastIndexOf('\n', Math.Max(cursorPosition - 1, 0)) + 1;
			// For a caret at the end of the text, the index is clamped to the last character so
			// IndexOf stays in range.
			int lineEnd = text.IndexOf('\n', Math.Min(cursorPosition, text.Length - 1));
			if (lineEnd == -1) {
				lineEnd = text.Length;
			}
			int start = -1;
			for (int i = lineStart; i < lineEnd; i++) {
				if (text[i] == '"') {
					if (start == -1) {
						start = i;
					} else {
						// Quotes pair from the start of the line; the caret counts as inside when
						// it is after the opening quote and no later than the closing one. For
						// example, in class="a b" a caret just before the closing quote still
						// matches "a b".
						if (cursorPosition > start && cursorPosition <= i) {
							result = text.Substring(start + 1, i - start - 1);
							return true;
						}
						start = -1;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Iterates through <paramref name="string"/> which may contain multiple
		/// css classes separated by spaces to return each css class defined in it.
		/// </summary>
		/// <param name="string">String containing css class names separated by spaces.</param>
		/// <returns>Enumerator returning the css class names defined in <paramref name="string"/>.</returns>
		public static IEnumerable<string> GetCssClassNames(this string @string) {
			// Only spaces and tabs separate names, and tokens such as "@x" that fail the
			// identifier pattern are dropped.
			foreach (string className in @string.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
				if (className.IsValidCssClassName()) {
					yield return className;
				}
			}
		}

		/// <summary>
		/// The regex pattern to determine if a string is a valid CSS identifier.
		/// </summary>
		private const string CssClassNamePattern = @"^-?[_a-zA-Z][_a-zA-Z0-9-]*$";

		/// <summary>
		/// Determines if <paramref name="className"/> is a valid css class name, by the standards
		/// definition https://www.w3.org/TR/CSS21/syndata.html#value-def-identifier.
		/// </summary>
		/// <param name="className">String to check if it's a valid css class name.</param>
		/// <returns>Returns true if <paramref name="className"/> is a valid css class name, otherwise false.</returns>
		public static bool IsValidCssClassName(this string className) => Regex.IsMatch(className, CssClassNamePattern);

		/// <summary>
		/// Determines if the css content contains the given class name.
		/// </summary>
		/// <param name="cssContent">The css content to search the class into.</param>
		/// <param name="className">The desired css class name to search in the content.</param>
		/// <returns>Returns true if the <paramref name="cssContent"/> contains the css class <paramref name="className"/>, otherwise false.</returns>
		public static bool ContainsCssClass(this string cssContent, string className) => Regex.IsMatch(cssContent, className.GetCssClassPattern());

		/// <summary>
		/// The lookahead stops ".btn" from matching ".btn-primary" or ".btnx", while ".btn:hover"
		/// still counts as a match.
		/// </summary>
		public static string GetCssClassPattern(this string className) => @"\." + Regex.Escape(className) + @"(?![\w-])";

		public static bool TryGetCssClassPosition(this string cssContent, string className, out int lineIndex, out int columnIndex) {
			string pattern = className.GetCssClassPattern();
			foreach ((int currentLineIndex, string lineContent) in cssContent.GetLines().WithIndex()) {
				Match match = Regex.Match(lineContent, pattern);
				if (match.Success) {
					lineIndex = currentLineIndex;
					columnIndex = match.Index;
					return true;
				}
			}
			lineIndex = 0;
			columnIndex = 0;
			return false;
		}

		public static void SetCursor(this TextDocument document, int lineNumber, int columnNumber) {
			document.Selection.MoveToLineAndOffset(lineNumber, columnNumber, false);
		}

		public static string InsertCssClasses(this string cssContent, IEnumerable<string> classNames, out int firstInsertedLineIndex) {
			firstInsertedLineIndex = -1;
			List<string> addedCssClassRule = new();
			HashSet<string> added = new();
			foreach (string className in classNames) {
				// Classes already in the file or repeated in the input are added once only, in
				// their first order.
				if (!ContainsCssClass(cssContent, className) && added.Add(className)) {
					addedCssClassRule.Add("." + className + " {");
					addedCssClassRule.Add("");
					addedCssClassRule.Add("}");
					addedCssClassRule.Add("");
				}
			}
			if (addedCssClassRule.Count == 0) {
				return cssContent;
			}
			List<string> lines = cssContent.GetLines().ToList();
			int insertLineIndex = GetInsertLineIndex();
			firstInsertedLineIndex = insertLineIndex;
			// insertLineIndex can be lines.Count, so only the line above is checked, keeping one
			// blank line between rules.
			if (insertLineIndex > 0 && lines[insertLineIndex - 1].IsNotNullOrWhiteSpace()) {
				// The line above the insertion point isn't empty, add a new line at the start.
				addedCssClassRule.Insert(0, "");
				firstInsertedLineIndex++; // Add 1 back since we added a new line before.
			}
			lines.InsertRange(insertLineIndex, addedCssClassRule);
			// CRLF is kept when the file has any CRLF or no newline at all; otherwise LF is used.
			return lines.JoinBy(cssContent.Contains("\r\n") || !cssContent.Contains("\n") ? "\r\n" : "\n");

			int GetInsertLineIndex() {
				// Search the first @media rule.
				foreach ((int currentLineIndex, string lineText) in lines.WithIndex()) {
					// New rules go before the first @media block and its leading comments, so they
					// are not placed after media queries.
					if (lineText.TrimStart().StartsWith("@media")) {
						return GetCommentBlockStartIndex(currentLineIndex);
					}
				}
				// Remove empty last lines
				while (lines.Count > 0 && lines.Last().IsNullOrWhiteSpace()) {
					lines.RemoveAt(lines.Count - 1);
				}
				return lines.Count;
			}

			// Returns the start index of a comment block that is above the line identified by lineIndex
			// The returned index shouldn't have any empty lines between the start of the comment block and lineIndex
			int GetCommentBlockStartIndex(int lineIndex) {
				while (lineIndex > 0) {
					string trimmedLine = lines[lineIndex - 1].Trim();
					if (trimmedLine.StartsWith("//") || trimmedLine.StartsWith("/*")) {
						lineIndex--;
					} else if (trimmedLine.EndsWith("*/")) {
						// Go up until we find "/*"
						int j = lineIndex - 1;
						for (; j > 0 && !lines[j].Contains("/*"); j--) {
						}
						if (!lines[j].TrimStart().StartsWith("/*")) {
							break; // There's content here...
						}
						lineIndex = j;
					} else {
						break;
					}
				}
				return lineIndex;
			}
		}
	}
}
