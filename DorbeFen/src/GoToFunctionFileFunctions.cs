using System;
using Microsoft.VisualStudio.Shell;

namespace DorbeFen {
	/// <summary>
	/// Contains utility methods for the context menu available for the command GoToFunctionFile
	/// which allows for quickly opening a Functions.cs file associated with a .cs file.
	/// </summary>
	public static class GoToFunctionFileFunctions {

		/// <summary>
		/// Executes the command when activated on the source .cs file, to move to the corresponding
		/// Functions.cs file, or on the Functions.cs file to move to the source .cs file.
		/// </summary>
		/// <param name="package">Package on which to run the command.</param>
		public static void ExecuteGoToFunctionFileCommand(this Package package) {
			// The using block measures the whole command, including any message box time.
			using (PerformanceLogFunctions.Measure(nameof(ExecuteGoToFunctionFileCommand))) { // CoverageIgnore
				EnvDTE.DTE dte = package.GetDte();
				EnvDTE.Document activeDocument = dte.GetValidActiveDocument();
				EnvDTE.Project project = activeDocument.GetContainingProject();
				RelativePath file = activeDocument.FullName.GetRelativePath(project);
				// The function file is checked first, because "X.Functions.cs" also ends in ".cs"
				// and would otherwise open "X.Functions.Functions.cs".
				if (file.IsFunctionFile()) {
					file.OpenSourceFile(project);
				} else if (file.FileHasExtension(".cs")) {
					file.OpenFunctionFile(project);
				} else {
					VisualStudio.ShowMessageBox("The active document is not a .cs file.");
				}
			}
		}

		/// <summary>
		/// Opens the associated function file given the path to the .cs source file, creating it if it doesn't exist.
		/// </summary>
		/// <param name="sourceFile">Relative path to the .cs file to open the function file for.</param>
		/// <param name="project">Project containing the <paramref name="sourceFile"/>.</param>
		public static void OpenFunctionFile(this RelativePath sourceFile, EnvDTE.Project project) {
			RelativePath functionFile = sourceFile.GetFunctionFilePath();
			// A missing function file is created before it is opened, so the command never reports
			// a missing target in this direction.
			if (!functionFile.FileExists(project)) {
				CreateFunctionFile(functionFile, project).OpenFile(project);
			} else {
				functionFile.OpenFile(project);
			}
		}

		/// <summary>
		/// Opens the associated .cs file given the path to the .Functions.cs file.
		/// </summary>
		/// <param name="functionFile">Relative path to the function file to open the .cs file for.</param>
		/// <param name="project">Project containing the <paramref name="functionFile"/>.</param>
		public static void OpenSourceFile(this RelativePath functionFile, EnvDTE.Project project) {
			RelativePath sourceFile = functionFile.GetSourceFilePathFromFunctionFile();
			if (!sourceFile.FileExists(project)) {
				VisualStudio.ShowMessageBox("The corresponding source file " + sourceFile.Quoted() + " doesn't exist.");
			} else {
				sourceFile.OpenFile(project);
			}
		}

		/// <summary>
		/// Gets the corresponding function file path from the given source file path.
		/// </summary>
		/// <param name="sourceFile">File to get the associated function file path from.</param>
		/// <returns>Returns the associated function file for <paramref name="sourceFile"/>.</returns>
		public static RelativePath GetFunctionFilePath(this RelativePath sourceFile) =>
			sourceFile.TrimEnd(".cs").AppendSuffix(".Functions.cs");

		/// <summary>
		/// Gets the corresponding source file from the given function file path.
		/// </summary>
		/// <param name="functionFile">Function file to get the associated source file path from.</param>
		/// <returns>Returns the associated source file for <paramref name="functionFile"/>.</returns>
		public static RelativePath GetSourceFilePathFromFunctionFile(this RelativePath functionFile) =>
			functionFile.TrimEnd(".Functions.cs").AppendSuffix(".cs");

		/// <summary>
		/// Creates a function file at the given <paramref name="functionFile"/> path.
		/// </summary>
		/// <param name="functionFile">Function file path to create.</param>
		/// <param name="project">Project to create the function file for.</param>
		/// <returns>Returns the <paramref name="functionFile"/>.</returns>
		public static RelativePath CreateFunctionFile(this RelativePath functionFile, EnvDTE.Project project) {
			// Stripping the extension twice, and the ".razor" of a code-behind file, turns
			// "Home.Functions.cs" and "Home.razor.Functions.cs" into "Home", giving the class name
			// "HomeFunctions".
			string componentName = functionFile.GetFileNameWithoutExtension().GetFileNameWithoutExtension().TrimEnd(".razor");
			// The namespace is taken from the source file, so the functions class shares the
			// component's namespace.
			string nameSpace = functionFile.GetSourceFilePathFromFunctionFile().GetAbsolutePath(project).GetNamespace();
			// A file-scoped namespace is written, which needs C# 10 or later in the target
			// project.
			string content = $"namespace {nameSpace};" +
				$"\r\n\r\npublic static class {componentName}Functions {{\r\n\r\n}}";
			functionFile.GetAbsolutePath(project).WriteAllText(content);
			return functionFile;
		}
	}

}
