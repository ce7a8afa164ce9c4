/*
 * Fills an empty .razor editor with a starter component: a root element named after the file, plus
 * an empty @code block. The caret is then placed on the blank line inside the element.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace DorbeFen {
	public static class InsertRazorFileTemplateFunctions {

		public static TextEditorCommandResult ExecuteInsertRazorFileTemplate(EditorCommandInput input, TextEditor editor) {
			using (PerformanceLogFunctions.Measure(nameof(ExecuteInsertRazorFileTemplate))) { // CoverageIgnore
				// Acts only on razor files whose text is empty or whitespace; otherwise the
				// command passes on.
				if (!editor.IsRazorFile() || editor.Text.IsNotNullOrWhiteSpace()) {
					return TextEditorCommandResult.Continue;
				}
				string template = editor.Snapshot.GetFilePath().GetFileNameWithoutExtension().GetRazorFileTemplate(out int caretPosition);
				editor.TextView.ReplaceText(new SnapshotSpan(editor.Snapshot, 0, editor.Snapshot.Length), template);
				editor.Caret.MoveTo(new SnapshotPoint(editor.Snapshot, caretPosition));
				return TextEditorCommandResult.Stop;
			}
		}

		public static string GetRazorFileTemplate(this string componentName, out int caretPosition) {
			string tagName = componentName.GetRazorComponentTagName();
			string razorFileTemplate =
				$"<{tagName} class=@Class>\r\n\r\n</{tagName}>\r\n@code {{\r\n\r\n}}";
			// The caret goes just after the first newline. For tag "home", "<home class=@Class>"
			// ends at index 18 and '\n' is at 20, so the caret is 21.
			caretPosition = razorFileTemplate.IndexOf('\n') + 1;
			return razorFileTemplate;
		}

		public static string GetRazorComponentTagName(this string componentName) {
			// Drops "View" when it is followed by an uppercase letter, a digit or the end of the
			// name: "UserView" becomes "User", while "Viewer" is unchanged. A name of just "View"
			// would become empty, so the original is kept.
			string trimmed = Regex.Replace(componentName, "View(?=[A-Z0-9]|$)", "");
			if (trimmed.IsNullOrEmpty()) {
				trimmed = componentName;
			}
			return trimmed.PascalCaseToKebabCase();
		}
	}
}
