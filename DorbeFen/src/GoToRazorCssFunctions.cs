/*
 * Lets the user jump between a .razor file and its .razor.css file, which lives under the
 * project's CSS directory at the same relative path. The command handler sends each open request
 * to OpenRazorCssFile or OpenRazorFile. When the expected partner file is missing, these look for
 * a file with the same name elsewhere in the project and offer to move the CSS file to the
 * matching place. Failing that, they offer to create it. A newly created CSS file is also added as
 * an @import line to main.css when that file exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;

namespace DorbeFen {
	/// <summary>
	/// Contains utility methods for the context menu available for the command GoToRazorCss
	/// which allows for quickly opening a .razor.css file associated with a razor file.
	/// </summary>
	public static class GoToRazorCssFunctions {

		/// <summary>
		/// Executes the command when activated on the source .razor file, to move to the corresponding
		/// .razor.css file, or on the .razor.css file to move to the .razor file.
		/// </summary>
		/// <param name="package">Package on which to run the command.</param>
		public static void ExecuteGoToRazorCssFileCommand(this Package package) {
			using (PerformanceLogFunctions.Measure(nameof(ExecuteGoToRazorCssFileCommand))) { // CoverageIgnore
				EnvDTE.DTE dte = package.GetDte();
				EnvDTE.Document activeDocument = dte.GetValidActiveDocument();
				EnvDTE.Project project = activeDocument.GetContainingProject();
				RelativePath file = activeDocument.FullName.GetRelativePath(project);
				if (file.IsRazorFile()) {
					file.OpenRazorCssFile(project);
				} else if (file.IsRazorCssFile()) {
					file.OpenRazorFile(project);
				} else {
					VisualStudio.ShowMessageBox("The active document is not a .razor or .razor.css file.");
				}
			}
		}

		public static void OpenRazorCssFile(this RelativePath razorFile, EnvDTE.Project project) {
			// For "Pages/Home.razor" in a project with a wwwroot directory, the expected path is
			// "wwwroot/css/Pages/Home.razor.css".
			RelativePath expectedCssFile = project.GetCssDirectory().AppendPath($"{razorFile}.css");
			if (!expectedCssFile.FileExists(project)) {
				// Falls back to a project-wide search by file name only, so a CSS file left in
				// another directory can still be found.
				if (!project.TryGetFileByName(expectedCssFile.GetFileName(), out RelativePath foundCssFile)) {
					if (!VisualStudio.ShowYesNoMessageBox($"The corresponding .razor.css file {expectedCssFile.Quoted()} doens't exists. Do you want to create it?")) {
						return;
					}
					// Declining creation returns without opening anything; creation opens the new
					// file itself.
					CreateRazorCssFile(razorFile, project);
					return;
				}
				// The found file is opened only if the user agrees to the move; otherwise nothing
				// is opened.
				if (foundCssFile.TryMoveCssFileWithDialog(razorFile, project, out RelativePath movedCssFile)) {
					movedCssFile.OpenFile(project);
				}
			} else {
				expectedCssFile.OpenFile(project);
			}
		}

		public static void OpenRazorFile(this RelativePath cssFile, EnvDTE.Project project) {
			// Reverses the mapping: "wwwroot/css/Pages/Home.razor.css" becomes "Pages/Home.razor",
			// relative to the project.
			RelativePath expectedRazorFile = cssFile.GetRelativePath(project.GetCssDirectory()).TrimEnd(".css");
			if (!expectedRazorFile.FileExists(project)) {
				if (!project.TryGetFileByName(expectedRazorFile.GetFileName(), out RelativePath foundRazorFile)) {
					VisualStudio.ShowMessageBox("The corresponding .razor file " + expectedRazorFile.Quoted() + " doens't exists");
					return;
				}
				// Here the CSS file is moved to follow the razor file that was found, not the
				// other way round.
				if (cssFile.TryMoveCssFileWithDialog(foundRazorFile, project, out _)) {
					foundRazorFile.OpenFile(project);
				}
			} else {
				expectedRazorFile.OpenFile(project);
			}
		}

		public static bool TryMoveCssFileWithDialog(this RelativePath foundCssFile, RelativePath razorFile, EnvDTE.Project project, out RelativePath movedCssFile) {
			foundCssFile.VerifyIsRazorCssFile();
			razorFile.VerifyIsRazorFile();
			// Callers reach this only after the expected path was missing, so a file already at
			// the target is treated as a programming error.
			if (razorFile.GetRazorCssFile(project).PathEquals(foundCssFile)) {
				throw new InvalidOperationException("The .razor.css " + foundCssFile.Quoted() + " file is already in the correct directory.");
			}
			// Set before the dialog so the out value is defined when the user declines and false
			// is returned.
			movedCssFile = default;
			if (!VisualStudio.ShowYesNoMessageBox($"The .razor.css file directory doesn't correspond to the .razor file: \r\n.razor: {razorFile}\r\n.css   : {foundCssFile}\r\n\r\nDo you want to move the .css file?")) {
				return false;
			}
			// The file is closed in the editor before it is moved.
			foundCssFile.CloseFile(project);
			movedCssFile = razorFile.GetRazorCssFile(project);
			// Refuses to overwrite an existing CSS file at the destination.
			if (movedCssFile.FileExists(project)) {
				throw new InvalidOperationException("Css file " + movedCssFile.Quoted() + " already exists");
			}
			foundCssFile.MoveFile(movedCssFile, project);
			return true;
		}

		public static RelativePath CreateRazorCssFile(this RelativePath razorFile, EnvDTE.Project project) {
			RelativePath cssFile = razorFile.GetRazorCssFile(project);
			// An existing file is returned without opening it and without touching main.css.
			if (cssFile.FileExists(project)) {
				return cssFile;
			}
			cssFile.GetAbsolutePath(project).WriteAllText(GetNewRazorCssFileContent(razorFile));
			cssFile.OpenFile(project);
			RelativePath mainCssFile = project.GetMainCssFile();
			if (!mainCssFile.FileExists(project)) {
				return cssFile;
			}
			// The import path is relative to the CSS directory; the inserted line is selected
			// using insertedIndex + 1 because SelectLine takes a 1-based line number.
			if (mainCssFile.TryInsertImportCssFileLine(cssFile.GetRelativePath(project.GetCssDirectory()), project, out int insertedIndex)) {
				mainCssFile.OpenFile(project).Document.SelectLine(insertedIndex + 1);
			}
			return cssFile;
		}

		public static bool TryInsertImportCssFileLine(this RelativePath mainCssFile, RelativePath insertedCssFilePath, EnvDTE.Project project, out int insertedLineIndex) {
			insertedLineIndex = 0;
			// The path is changed to forward slashes before it is written into the @import
			// directive or compared with existing imports.
			insertedCssFilePath = insertedCssFilePath.ToForwardSlashPath(); // VS change the paths to use backslashes...
			insertedLineIndex = GetLineIndexToInsert();
			if (insertedLineIndex == -1) {
				return false;
			}
			mainCssFile.GetAbsolutePath(project).InsertLineIntoFile($"@import \"{insertedCssFilePath}\";", insertedLineIndex);
			return true;

			// Scans main.css from the bottom up. With "Pages/A.razor.css" imported at index 3 and
			// "Shared/B.razor.css" at index 5, inserting "Pages/Home.razor.css" skips index 5 and
			// returns 4. A non-root import directory that is a parent of the new file's directory
			// also places the new line right after it.
			int GetLineIndexToInsert() {
				List<string> lines = mainCssFile.ReadAllLines(project).ToList();
				RelativePath insertedFileDir = insertedCssFilePath.GetParentDirectory();
				for (int lineIndex = lines.Count - 1; lineIndex >= 0; lineIndex--) {
					if (lines[lineIndex].IsImportCssRelativeFileLine(out RelativePath importedFilePath)) {
						// Same file already imported, file doesn't need to be inserted
						if (importedFilePath.PathEquals(insertedCssFilePath)) {
							return -1;
						}
						RelativePath importedFileDir = importedFilePath.GetParentDirectory();
						// If the directories are the same, insert just after the current import directive
						if (importedFileDir.PathEquals(insertedFileDir)) {
							return lineIndex + 1;
						}
						// Skip backwards to find a directory that contains the new imported css file
						if (!importedFileDir.IsRootDirectory() && importedFileDir.IsParentDirectoryOf(insertedFileDir)) {
							return lineIndex + 1;
						}
					}
				}
				// When no import matches, the line is appended at the end of main.css.
				return lines.Count;
			}
		}

		public static bool IsImportCssRelativeFileLine(this string line, out RelativePath importedFilePath) {
			importedFilePath = default;
			FluentParser parser = line.ToFluentParser();
			if (!parser.Next("@import")) {
				return false;
			}
			// Read import "path/to/file"
			string path = parser.SkipAfter("\"").ReadUntil("\"");
			// Blank and absolute paths are rejected, so only relative imports are compared.
			if (path.IsNullOrWhiteSpace() || path.IsAbsolutePath()) {
				return false;
			}
			importedFilePath = path.ToRelativePath();
			return true;
		}

		/// <summary>
		/// Builds an empty rule whose selector is the razor file name without its extension,
		/// converted with PascalCaseToKebabCase.
		/// </summary>
		public static string GetNewRazorCssFileContent(this RelativePath razorFile)
			=> razorFile.VerifyIsRazorFile().GetFileNameWithoutExtension().PascalCaseToKebabCase() + " {\r\n\r\n}\r\n";

		public static RelativePath GetRazorCssFile(this RelativePath razorFile, EnvDTE.Project project) =>
				project.GetCssDirectory().AppendPath($"{razorFile}.css");

		public static RelativePath GetMainCssFile(this EnvDTE.Project project) =>
				project.GetCssDirectory().AppendPath("main.css");

		public static RelativePath GetCssDirectory(this EnvDTE.Project project) {
			// wwwroot takes precedence over assets when both directories exist.
			if (project.GetRootDirectory().AppendPath("wwwroot").DirectoryExists()) {
				return "wwwroot/css".ToRelativePath();
			}
			if (project.GetRootDirectory().AppendPath("assets").DirectoryExists()) {
				return "assets/css".ToRelativePath();
			}
			throw new InvalidOperationException("Project doesn't contain wwwroot or assets directory. Can't determine where to store .razor.css files.");
		}
	}

}
