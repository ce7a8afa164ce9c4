using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using SolutionEvents = Microsoft.VisualStudio.Shell.Events.SolutionEvents;

namespace DorbeFen
{
    /// <summary>
    /// Snapshot, caret and text members are read again from the view on every access, so each one
    /// reflects the current state, and two reads may differ if the buffer changed in between.
    /// </summary>
    public record TextEditor(ITextStructureNavigator TextStructureNavigator, ITextView TextView, IVsTextView VsTextView,
      IServiceProvider ServiceProvider, IAsyncCompletionBroker CompletionBroker)
    {
        public SnapshotPoint CaretSnapshotPoint => VisualStudio.GetCaretSnapshotPoint(TextView);
        public int CaretPosition => VisualStudio.GetCaretPosition(TextView);
        public ITextCaret Caret => TextView.Caret;
        public ITextSnapshot Snapshot => TextView.TextSnapshot;
        public string Text => Snapshot.GetText();
        /// <summary>
        /// The caret offset is used as a length from the start. TextSinceCaret takes the rest, so
        /// the two parts always join back into Text.
        /// </summary>
        public string TextUntilCaret => Snapshot.GetText(0, CaretPosition);
        public string TextSinceCaret => Snapshot.GetText(CaretPosition, Snapshot.Length - CaretPosition);
    }

    public readonly struct EditorCommandInput
    {
        public uint CommandId { get; }
        public Guid CommandGroupGuid { get; }
        public IntPtr PvaIn { get; }

        public EditorCommandInput(uint commandId, Guid commandGroupGuid, IntPtr pvaIn)
        {
            CommandId = commandId;
            CommandGroupGuid = commandGroupGuid;
            PvaIn = pvaIn;
        }

        /// <summary>
        /// PvaIn is read as a native VARIANT holding the typed character as a 16-bit value. It is
        /// read only for a typed-char command in the VSStd2K group.
        /// </summary>
        public char? TypedChar => IsCharacterTyped ? (char)(ushort)Marshal.GetObjectForNativeVariant(PvaIn) : null;
        /// <summary>
        /// IsEnter and IsTab check only the command id and not the command group, unlike
        /// IsCharacterTyped.
        /// </summary>
        public bool IsEnter => CommandId == (uint)VSConstants.VSStd2KCmdID.RETURN;
        public bool IsTab => CommandId == (uint)VSConstants.VSStd2KCmdID.TAB;
        public bool IsBacktick => TypedChar == '`';
        public bool IsCharacterTyped => CommandGroupGuid == VSConstants.VSStd2K && CommandId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR;
        public bool TryGetTypedChar(out char result)
        {
            if (IsCharacterTyped)
            {
                result = (char)(ushort)Marshal.GetObjectForNativeVariant(PvaIn);
                return true;
            }

            result = '\0';
            return false;
        }
    }

    public readonly record struct TextEditorCommandResult
    {
        /// <summary>
        /// These are mutable static fields, not readonly ones.
        /// </summary>
        public static TextEditorCommandResult Continue = new TextEditorCommandResult(false);
        public static TextEditorCommandResult Stop = new TextEditorCommandResult(true);

        public bool StopPropagation { get; }

        public TextEditorCommandResult(bool stopPropagation)
        {
            StopPropagation = stopPropagation;
        }
    }

    /// <summary>
    /// Reaches Visual Studio: its services, documents, editor views, solution, settings and DTE.
    /// Members that touch the shell run on the UI thread.
    /// </summary>
    public static class VisualStudio
    {
        #region Services

        public static T GetGlobalService<T>(Type serviceType) => (T)Package.GetGlobalService(serviceType);

        private static T GetComponentModelService<T>() where T : class => GetGlobalService<IComponentModel>(typeof(SComponentModel)).GetService<T>();

        public static ITextDifferencingService GetTextDifferencingService() => GetComponentModelService<ITextDifferencingSelectorService>().DefaultTextDifferencingService;

        public static void AddMenuCommand(OleMenuCommandService commandService, int commandId, Action execute, Guid commandSet)
        {
            commandService.AddCommand(new MenuCommand((_, _) => execute(), new CommandID(commandSet, commandId)));
        }

        public static void ExecuteCommand(string command, EnvDTE.DTE dte) => dte.ExecuteCommand(command);

        /// <summary>
        /// Loads the package if needed and returns its page, the one the options dialog changes.
        /// </summary>
        public static T GetDialogPage<T>(IServiceProvider serviceProvider, Guid packageGuid) where T : DialogPage
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDialogPage));
            var shell = (IVsShell)serviceProvider.GetService(typeof(SVsShell));
            ErrorHandler.ThrowOnFailure(shell.LoadPackage(ref packageGuid, out IVsPackage package));
            return (T)((Package)package).GetDialogPage(typeof(T));
        }

        #endregion

        #region Solution

        /// <summary>
        /// "" when no solution is open.
        /// </summary>
        public static string GetSolutionDirectoryOrEmpty()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionDirectoryOrEmpty));
            var solution = GetGlobalService<IVsSolution>(typeof(SVsSolution));
            return ErrorHandler.Succeeded(solution.GetSolutionInfo(out string directory, out _, out _)) ? directory ?? "" : "";
        }

        /// <summary>
        /// The package loads after a solution is open, so the handler also runs at once for the
        /// solution that is already open.
        /// </summary>
        public static void RegisterSolutionOpenedHandler(EventHandler<Microsoft.VisualStudio.Shell.Events.OpenSolutionEventArgs> handler)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RegisterSolutionOpenedHandler));
            SolutionEvents.OnAfterOpenSolution += handler;
            var solution = GetGlobalService<IVsSolution>(typeof(SVsSolution));
            if (ErrorHandler.Succeeded(solution.GetProperty((int)__VSPROPID.VSPROPID_IsSolutionOpen, out object isOpen)) && isOpen is true)
            {
                handler(null, new Microsoft.VisualStudio.Shell.Events.OpenSolutionEventArgs(false));
            }
        }

        /// <summary>
        /// Runs before the solution closes, while its directory and buffers are still there.
        /// Handlers run in the order they were registered.
        /// </summary>
        public static void RegisterSolutionClosedHandler(EventHandler handler) => SolutionEvents.OnBeforeCloseSolution += handler;

        #endregion

        #region Settings and messages

        private static Microsoft.VisualStudio.Settings.WritableSettingsStore GetUserSettingsStore() =>
            new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(Microsoft.VisualStudio.Settings.SettingsScope.UserSettings);

        /// <summary>
        /// "" when the setting was never saved.
        /// </summary>
        public static string GetUserSetting(string collectionPath, string propertyName) => GetUserSettingsStore().GetString(collectionPath, propertyName, "");

        public static void SaveUserSetting(string collectionPath, string propertyName, string value)
        {
            var store = GetUserSettingsStore();
            if (!store.CollectionExists(collectionPath))
            {
                store.CreateCollection(collectionPath);
            }

            store.SetString(collectionPath, propertyName, value);
        }

        public static void ShowMessageBox(string message) => ShowMessageBox(message, OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK);

        public static void ShowErrorMessageBox(string message) => ShowMessageBox(message, OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK);

        public static bool ShowYesNoMessageBox(string message) =>
            ShowMessageBox(message, OLEMSGICON.OLEMSGICON_QUERY, OLEMSGBUTTON.OLEMSGBUTTON_YESNO) == (int)VSConstants.MessageBoxResult.IDYES;

        private static int ShowMessageBox(string message, OLEMSGICON icon, OLEMSGBUTTON buttons) =>
            VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, message, "CalsaLia", icon, buttons, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);

        #endregion

        #region Documents

        private static IVsEditorAdaptersFactoryService GetEditorAdapters() => GetComponentModelService<IVsEditorAdaptersFactoryService>();

        /// <summary>
        /// The view of the active document, also while a tool window has the focus; null when no
        /// document is open.
        /// </summary>
        public static IWpfTextView GetActiveWpfTextView()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveWpfTextView));
            var textManager = GetGlobalService<IVsTextManager>(typeof(SVsTextManager));
            return ErrorHandler.Succeeded(textManager.GetActiveView(0, null, out IVsTextView vsTextView)) && vsTextView != null
                ? GetEditorAdapters().GetWpfTextView(vsTextView)
                : null;
        }

        public static bool TryGetWpfTextView(IVsTextView vsTextView, IVsEditorAdaptersFactoryService adapterService, out IWpfTextView textView)
        {
            textView = adapterService.GetWpfTextView(vsTextView);
            return textView != null;
        }

        /// <summary>
        /// Opens the file, or activates its window, and returns its view.
        /// </summary>
        public static IWpfTextView OpenWpfTextViewInEditor(string file)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenWpfTextViewInEditor));
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out IVsWindowFrame frame, out IVsTextView vsTextView);
            ErrorHandler.ThrowOnFailure(frame.Show());
            return GetEditorAdapters().GetWpfTextView(vsTextView);
        }

        public static ITextBuffer OpenTextBufferInEditor(string file) => OpenWpfTextViewInEditor(file).TextDataModel.DocumentBuffer;

        /// <summary>
        /// The buffer of a document open in Visual Studio, with or without a view.
        /// </summary>
        public static bool TryGetOpenedTextBuffer(string file, out ITextBuffer buffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGetOpenedTextBuffer));
            buffer = new RunningDocumentTable(ServiceProvider.GlobalProvider).FindDocument(file) is IVsTextBuffer vsTextBuffer
                ? GetEditorAdapters().GetDocumentBuffer(vsTextBuffer)
                : null;
            return buffer != null;
        }

        public static void SaveOpenedDocument(string file)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveOpenedDocument));
            new RunningDocumentTable(ServiceProvider.GlobalProvider).SaveFileIfDirty(file);
        }

        public static void CloseOpenedDocumentWithoutSaving(string file)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseOpenedDocumentWithoutSaving));
            if (VsShellUtilities.IsDocumentOpen(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out IVsWindowFrame frame))
            {
                ErrorHandler.ThrowOnFailure(frame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave));
            }
        }

        /// <summary>
        /// Gives the keyboard back to the document that was active last.
        /// </summary>
        public static void FocusActiveTextEditor()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FocusActiveTextEditor));
            GetGlobalService<EnvDTE.DTE>(typeof(EnvDTE.DTE)).ActiveDocument?.Activate();
        }

        public static string GetActiveDocumentPath(EnvDTE.DTE dte) => dte.ActiveDocument?.FullName ?? "";

        /// <summary>
        /// Renames the file on disk and in its project, and returns its new full path.
        /// </summary>
        public static async Task<string> RenameProjectFileAsync(string file, string newName)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var item = GetGlobalService<EnvDTE.DTE>(typeof(EnvDTE.DTE)).Solution.FindProjectItem(file)
                       ?? throw new InvalidOperationException("The file " + file.Quoted() + " is in no project.");
            item.Name = newName;
            return item.FileNames[1];
        }

        #endregion

        #region DTE and projects

        public static EnvDTE.DTE GetDte(this Package package) => (EnvDTE.DTE)((IServiceProvider)package).GetService(typeof(EnvDTE.DTE));

        /// <summary>
        /// The project selected in Solution Explorer, otherwise the project of the active document.
        /// </summary>
        public static EnvDTE.Project GetActiveProject(EnvDTE.DTE dte) =>
            (dte.ActiveSolutionProjects as object[])?.OfType<EnvDTE.Project>().FirstOrDefault() ?? dte.GetValidActiveDocument().GetContainingProject();

        public static EnvDTE.Document GetValidActiveDocument(this EnvDTE.DTE dte) =>
            dte.ActiveDocument ?? throw new InvalidOperationException("There is no active document.");

        public static EnvDTE.Project GetContainingProject(this EnvDTE.Document document) =>
            document.ProjectItem?.ContainingProject ?? throw new InvalidOperationException("The document " + document.FullName.Quoted() + " is in no project.");

        public static string GetRootDirectory(this EnvDTE.Project project) => project.FullName.GetDirectoryName();

        public static RelativePath GetRelativePath(this string fullPath, EnvDTE.Project project) => fullPath.GetRelativePath(project.GetRootDirectory());

        public static string GetAbsolutePath(this RelativePath file, EnvDTE.Project project) => file.GetAbsolutePath(project.GetRootDirectory());

        public static bool FileExists(this RelativePath file, EnvDTE.Project project) => file.GetAbsolutePath(project).FileExists();

        public static IEnumerable<string> ReadAllLines(this RelativePath file, EnvDTE.Project project) => file.GetAbsolutePath(project).ReadAllLines();

        public static EnvDTE.Window OpenFile(this RelativePath file, EnvDTE.Project project) => file.GetAbsolutePath(project).OpenFile(project.DTE);

        public static EnvDTE.Window OpenFile(this string file, EnvDTE.DTE dte) => dte.ItemOperations.OpenFile(file);

        /// <summary>
        /// Saves and closes the file's document, if it is open.
        /// </summary>
        public static void CloseFile(this RelativePath file, EnvDTE.Project project)
        {
            var path = file.GetAbsolutePath(project);
            foreach (EnvDTE.Document document in project.DTE.Documents)
            {
                if (document.FullName.PathEquals(path))
                {
                    document.Close(EnvDTE.vsSaveChanges.vsSaveChangesYes);
                }
            }
        }

        public static RelativePath MoveFile(this RelativePath from, RelativePath to, EnvDTE.Project project)
        {
            from.GetAbsolutePath(project).MoveFile(to.GetAbsolutePath(project));
            return to;
        }

        /// <summary>
        /// The first file with that name, case aside, in the project's folder or below it; build
        /// output and packages are not searched.
        /// </summary>
        public static bool TryGetFileByName(this EnvDTE.Project project, string fileName, out RelativePath file)
        {
            var root = project.GetRootDirectory();
            var found = root.EnumerateFilesRecursively(directory => new[] { "bin", "obj", "node_modules" }.Contains(directory.GetFileName(), StringComparer.OrdinalIgnoreCase))
                .FirstOrDefault(path => path.GetFileName().EqualsIgnoreCase(fileName));
            file = found == null ? default : found.GetRelativePath(root);
            return found != null;
        }

        /// <summary>
        /// Selects the 1-based line.
        /// </summary>
        public static void SelectLine(this EnvDTE.Document document, int lineNumber) => ((EnvDTE.TextSelection)document.Selection).GotoLine(lineNumber, true);

        #endregion

        #region Editor

        extension(ITextBuffer buffer)
        {
            /// <summary>
            /// The path of the buffer's document; null for a buffer that is not a file.
            /// </summary>
            public string FilePath => buffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document) ? document.FilePath : null;

            public string CurrentText => buffer.CurrentSnapshot.GetText();
        }

        public static string GetFilePath(this ITextSnapshot snapshot) => snapshot.TextBuffer.FilePath;

        public static bool IsRazorFile(this TextEditor editor) => editor.TextView.IsRazorFile();

        public static bool IsRazorFile(this ITextView textView) => textView.TextDataModel.DocumentBuffer.FilePath?.IsRazorFile() == true;

        public static SnapshotPoint GetCaretSnapshotPoint(this ITextView textView) => textView.Caret.Position.BufferPosition;

        public static int GetCaretPosition(this ITextView textView) => textView.GetCaretSnapshotPoint().Position;

        public static void InsertText(this ITextView textView, int position, string text) => textView.TextBuffer.Insert(position, text);

        public static void ReplaceText(this ITextView textView, Span span, string text) => textView.TextBuffer.Replace(span, text);

        public static bool TryGetCaretPrecedingChar(ITextView textView, out char result) => textView.TryGetCharUnderCaret(PositionAffinity.Predecessor, out result);

        public static bool TryGetCaretSucceedingChar(ITextView textView, out char result) => textView.TryGetCharUnderCaret(PositionAffinity.Successor, out result);

        /// <summary>
        /// The character before the caret (Predecessor) or after it (Successor); false at the start
        /// or the end of the text.
        /// </summary>
        public static bool TryGetCharUnderCaret(this ITextView textView, PositionAffinity affinity, out char result)
        {
            var position = textView.GetCaretPosition() - (affinity == PositionAffinity.Predecessor ? 1 : 0);
            var isInText = position >= 0 && position < textView.TextSnapshot.Length;
            result = isInText ? textView.TextSnapshot[position] : '\0';
            return isInText;
        }

        public static bool IsEndOfNonEmptyLastLine(this SnapshotPoint point) => point.Position == point.Snapshot.Length && point.GetContainingLine().Length > 0;

        public static SnapshotPoint MoveNext(this SnapshotPoint point) => point + 1;

        public static int GetPositionWithinLine(this SnapshotPoint point) => point - point.GetContainingLine().Start;

        /// <summary>
        /// A debugger window such as Watch or Immediate edits a buffer that is no file.
        /// </summary>
        public static bool IsWatchWindow(this ITextView textView) => textView.TextDataModel.DocumentBuffer.FilePath == null;

        /// <summary>
        /// The word at the caret (Successor) or the one that ends at it (Predecessor).
        /// </summary>
        public static TextExtent GetWordUnderCaretExtent(this ITextView textView, PositionAffinity affinity, ITextStructureNavigator navigator)
        {
            var caret = textView.GetCaretSnapshotPoint();
            if (affinity == PositionAffinity.Successor)
            {
                return navigator.GetExtentOfWord(caret);
            }

            return caret.Position == 0 ? new TextExtent(new SnapshotSpan(caret, 0), false) : navigator.GetExtentOfWord(caret - 1);
        }

        public static string GetText(this TextExtent extent, ITextView textView) => extent.Span.GetText();

        /// <summary>
        /// The first of the characters at the position or after it.
        /// </summary>
        public static bool TryGetNextCharacterPosition(this ITextSnapshot snapshot, int position, char[] characters, out int result)
        {
            for (result = Math.Max(position, 0); result < snapshot.Length; result++)
            {
                if (characters.Contains(snapshot[result])) return true;
            }

            return false;
        }

        /// <summary>
        /// The last of the characters at the position or before it.
        /// </summary>
        public static bool TryGetPreviousCharacterPosition(this ITextSnapshot snapshot, int position, char[] characters, out int result)
        {
            for (result = Math.Min(position, snapshot.Length - 1); result >= 0; result--)
            {
                if (characters.Contains(snapshot[result])) return true;
            }

            return false;
        }

        public static string GetText(this Span span, string text) => text.Substring(span.Start, span.Length);

        /// <summary>
        /// The edit methods return false on a read-only region; these throw instead.
        /// </summary>
        public static void ReplaceOrThrow(this ITextEdit edit, Span span, string text)
        {
            if (!edit.Replace(span, text)) throw new InvalidOperationException($"Failed to replace the text at {span}: the text is read-only.");
        }

        public static void DeleteOrThrow(this ITextEdit edit, Span span)
        {
            if (!edit.Delete(span)) throw new InvalidOperationException($"Failed to delete the text at {span}: the text is read-only.");
        }

        public static void InsertOrThrow(this ITextEdit edit, int position, string text)
        {
            if (!edit.Insert(position, text)) throw new InvalidOperationException($"Failed to insert text at {position}: the text is read-only.");
        }

        #endregion

        #region Roslyn

        /// <summary>
        /// Roslyn's editor assembly is no package here, but Visual Studio loads it: its
        /// Microsoft.CodeAnalysis.Text.Extensions type is found among the loaded assemblies.
        /// </summary>
        private static Type? FindLoadedType(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName, false)).FirstOrDefault(type => type != null);

        /// <summary>
        /// Found once; until Roslyn's editor assembly is loaded it is looked for again on each call.
        /// </summary>
        private static System.Reflection.MethodInfo? _getOpenDocumentMethod;

        /// <summary>
        /// The C# document of an open buffer, at the snapshot's text; null for a buffer that is not
        /// C#.
        /// </summary>
        public static Document? GetOpenDocumentInCurrentContextWithChanges(this ITextSnapshot snapshot) =>
            (Document?)(_getOpenDocumentMethod ??= FindLoadedType("Microsoft.CodeAnalysis.Text.Extensions")
                ?.GetMethod(nameof(GetOpenDocumentInCurrentContextWithChanges), [typeof(ITextSnapshot)]))
                ?.Invoke(null, [snapshot]);

        /// <summary>
        /// Visual Studio's Roslyn workspace, which holds the generated C# of Razor files.
        /// </summary>
        public static Workspace GetWorkspace() =>
            (Workspace)typeof(IComponentModel).GetMethod(nameof(IComponentModel.GetService))
                .MakeGenericMethod(FindLoadedType("Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace"))
                .Invoke(GetGlobalService<IComponentModel>(typeof(SComponentModel)), null);

        /// <summary>
        /// The semantic model of the point's C# document, or of the C# generated for a Razor file;
        /// null without one.
        /// </summary>
        public static SemanticModel? GetSemanticModel(this SnapshotPoint point)
        {
            var file = point.Snapshot.GetFilePath();
            Document? document = file?.IsRazorFile() == true
                ? file.TryGetRazorGeneratedDocument(file.GetProject(GetWorkspace()), out var generated) ? generated : null
                : point.Snapshot.GetOpenDocumentInCurrentContextWithChanges();
            return document == null ? null : ThreadHelper.JoinableTaskFactory.Run(() => document.GetSemanticModelAsync());
        }

        public static SourceText AsText(this ITextSnapshot snapshot) => SourceText.From(snapshot.GetText());

        #endregion
    }
}
