using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace DorbeFen {
	public static class ReloadCurrentProjectFunctions {

		/// <summary>
		/// Reloads the project of the active csharp file.
		/// </summary>
		/// <param name="package">Package to run this command on.</param>
		public static void ExecuteReloadCurrentProjectCommand(this Package package) {
			using (PerformanceLogFunctions.Measure(nameof(ExecuteReloadCurrentProjectCommand))) { // CoverageIgnore
				// The DTE and solution services are only used from the UI thread.
				ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteReloadCurrentProjectCommand));
				EnvDTE.DTE dte = package.GetDte();
				EnvDTE.Document activeDocument = dte.GetValidActiveDocument();
				// The path is captured first, because the document closes when the project
				// unloads.
				string openCSharpFilePath = activeDocument.FullName;
				ReloadProject(activeDocument.GetContainingProject().UniqueName);
				// Re-open csharp file after reloading the project...
				if (openCSharpFilePath.FileExists()) {
					VisualStudio.OpenFile(openCSharpFilePath, dte);
				}
			}
		}

		/// <summary>
		/// Reloads a project by its unique name.
		/// </summary>
		/// <param name="projectUniqueName">Project to reload.</param>
		public static void ReloadProject(this string projectUniqueName) {
			// https://devblogs.microsoft.com/ifdef-windows/reload-your-project-inside-visual-studio/
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ReloadProject));
			// A single service object gives IVsSolution4 for unloading and reloading and
			// IVsSolution for the GUID lookup.
			IVsSolution4 solution = (IVsSolution4)Package.GetGlobalService(typeof(SVsSolution));
			Guid projectGuid = projectUniqueName.GetProjectGuid((IVsSolution)solution);
			// UnloadedByUser marks the unload as a user action. Each failing HRESULT throws, so a
			// failed unload skips the reload.
			ErrorHandler.ThrowOnFailure(solution.UnloadProject(ref projectGuid, (uint) _VSProjectUnloadStatus.UNLOADSTATUS_UnloadedByUser));
			ErrorHandler.ThrowOnFailure(solution.ReloadProject(ref projectGuid));
		}

		/// <summary>
		/// Gets the Unique Guid of a project by opening <paramref name="solution"/> and
		/// fetching its project hierarchy.
		/// </summary>
		/// <param name="projectUniqueName">Unique name of the project to find its Guid.</param>
		/// <param name="solution">Solution to find the project's Guid.</param>
		/// <returns>Returns the <see cref="Guid"/> of the project named by
		/// <paramref name="projectUniqueName"/>.</returns>
		/// <exception cref="ArgumentException">Either the project doesn't exist
		/// or the project hierarchy could not be open.</exception>
		/// <remarks>
		/// Based on https://learn.microsoft.com/en-us/visualstudio/extensibility/internals/open-existing-project-hierarchy?view=vs-2022
		/// </remarks>
		public static Guid GetProjectGuid(this string projectUniqueName, IVsSolution solution) {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(GetProjectGuid));
			// Failing lookups throw instead of returning an empty GUID.
			ErrorHandler.ThrowOnFailure(solution.GetProjectOfUniqueName(projectUniqueName, out IVsHierarchy projectHierarchy));
			ErrorHandler.ThrowOnFailure(solution.GetGuidOfProject(projectHierarchy, out Guid projectGuid));
			return projectGuid;
		}
	}

}
