/*
 * Attaches one command filter to each editable view of the listed content types, created once per
 * view. On each command the filter runs a fixed list of editor command functions before Visual
 * Studio sees it, and it also answers for command ids added through RegisterCommand.
 * TextEditorCommandProvider builds the handler and its command list. TextEditorCommandHandler
 * inserts itself into the view's command chain in its constructor. Exec either consumes the
 * command, when a function returns Stop, or forwards it to the next target in the chain.
 */
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using CSharpLogger;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen
{
// https://docs.microsoft.com/en-us/visualstudio/extensibility/walkthrough-handling-keyboard-input
    [Export(typeof(IVsTextViewCreationListener))]
    [Name("Text Editor Command Handler")]
    [ContentType("csharp")]
    [ContentType("Razor")]
    [ContentType("cshtml")]
    [ContentType("RazorCSharp")]
    [ContentType("htmlx")] // XAML
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class TextEditorCommandProvider : IVsTextViewCreationListener
    {
        /// <summary>
        /// Set by MEF import. It converts the IVsTextView adapter into the WPF text view.
        /// </summary>
        [Import]
        internal IVsEditorAdaptersFactoryService AdapterService = null;

        [Import]
        internal SVsServiceProvider ServiceProvider { get; set; }

        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService { get; set; }

        [Import]
        internal IAsyncCompletionBroker CompletionBroker { get; set; }

        public void VsTextViewCreated(IVsTextView vsTextView)
        {
            // Views without a WPF text view get no handler.
            if (!VisualStudio.TryGetWpfTextView(vsTextView, AdapterService, out var textView)) return;

            // The options object is fetched once per view. The lambda below reads
            // DisableIntellisensePopupWhenTyping each time it runs, not when the view is created.
            var options = VisualStudio.GetDialogPage<GeneralOptions>(ServiceProvider, DorbeFenPackage.PackageGuid);
            // The singleton property keeps one handler per view, so a repeated creation call for
            // the same view adds no second filter. List order matters: the functions run in order,
            // and the first one that returns Stop ends the run. The shortcut lambda reads
            // TextShortcutConfig.Instance on every command, which throws if no config has been
            // set.
            textView.Properties.GetOrCreateSingletonProperty(() => new TextEditorCommandHandler(new TextEditor(NavigatorService.GetTextStructureNavigator(textView.TextBuffer), textView, vsTextView, ServiceProvider, CompletionBroker),
                ImmutableList.Create(
                    TextEditorCommandFunctions.ExecuteCtorpSnippet,
                    TextEditorCommandFunctions.ExecuteSwitchToInterpolationString,
                    TextEditorCommandFunctions.ExecuteOverstepClosingCharacter,
                    TextEditorCommandFunctions.ExecuteInsertAllNamedParameters,
                    TextEditorCommandFunctions.ExecuteAppendMissingParameters,
                    TextEditorCommandFunctions.ExecuteCorrectMethodAlignment,
                    (input, editor) => TextEditorCommandFunctions.ExecuteExpandTextShortcut(input, editor, TextShortcutConfig.Instance.TextShortcuts),
                    (input, editor) => options.DisableIntellisensePopupWhenTyping
                        ? TextEditorCommandFunctions.ExecuteDismissIntellisensePopup(input, editor)
                        : TextEditorCommandResult.Continue))
                    .RegisterCommand(PackageIds.ConvertToExpressionBody, TextEditorCommandFunctions.ExecuteConvertToExpressionBody))
                .RegisterCommand(PackageIds.GoToClosingCharacter, TextEditorCommandFunctions.ExecuteGoToClosingCharacter)
                .RegisterCommand(PackageIds.GoToOpeningCharacter, TextEditorCommandFunctions.ExecuteGoToOpeningCharacter)
                .RegisterCommand(PackageIds.AutoCompleteUnclosedBracket, TextEditorCommandFunctions.ExecuteAutoCompleteUnclosedBracket)
                .RegisterCommand(PackageIds.MarkBinarySerializable, TextEditorCommandFunctions.ExecuteMarkBinarySerializable)
                .RegisterCommand(PackageIds.InsertClassIntoRazorCssFile, InsertClassIntoRazorCssFileFunctions.ExecuteInsertClassIntoRazorCssFile)
                .RegisterCommand(PackageIds.InsertRazorFileTemplate, InsertRazorFileTemplateFunctions.ExecuteInsertRazorFileTemplate)
                .RegisterCommand(PackageIds.FillOutSwitch, FillOutSwitchFunctions.ExecuteFillOutSwitch);
        }
    }

    public class TextEditorCommandHandler : IOleCommandTarget
    {
        /// <summary>
        /// Filled in by AddCommandFilter. Every query and command this handler does not answer
        /// itself is passed to this target.
        /// </summary>
        private IOleCommandTarget _nextCommandHandler;

        public TextEditor Editor { get; }
        public ImmutableList<Func<EditorCommandInput, TextEditor, TextEditorCommandResult>> Commands { get; internal set; }
        public ImmutableHashSet<int> CommandIds { get; internal set; } = ImmutableHashSet<int>.Empty;

        public TextEditorCommandHandler(TextEditor editor, ImmutableList<Func<EditorCommandInput, TextEditor, TextEditorCommandResult>> commands)
        {
            Editor = editor;
            // The filter is live in the view's chain as soon as the handler is constructed.
            editor.VsTextView.AddCommandFilter(this, out _nextCommandHandler);
            Commands = commands;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            using var _ = new LogTaskPerformance(nameof(TextEditorCommandHandler) + ".Next." + nameof(QueryStatus));
            // Ids registered through RegisterCommand in the package's command set are answered as
            // enabled; every other query, the package's own commands included, goes to the next target.
            if (pguidCmdGroup == DorbeFenPackage.CommandSet && CommandIds.Contains((int)prgCmds[0].cmdID))
            {
                // Only the first entry of prgCmds is inspected and marked supported and enabled.
                prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                return VSConstants.S_OK;
            }
            return _nextCommandHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // This method's performance is inclusive of the next Exec, because this indicates performance from a user-experience standpoint.
            using var _1 = new LogTaskPerformance(nameof(TextEditorCommandHandler) + "." + nameof(Exec) + " (inclusive)");
            // Because this method is also inclusive of downstream performance statistics, all nested methods get their own log.
            int hResult;
            // Command filters and the editor state they touch must be used on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            var inAutomationFunction = false;
            {
                using var _2 = new LogTaskPerformance(nameof(TextEditorCommandHandler) + ".AutomationCheck");
                // During automation the extension's own functions are skipped and the command goes
                // straight to the next target.
                inAutomationFunction = VsShellUtilities.IsInAutomationFunction(Editor.ServiceProvider);
            }
            if (!inAutomationFunction)
            {
                using var _2 = new LogTaskPerformance(nameof(TextEditorCommandHandler) + ".CalsaLiaHandlers");
                var input = new EditorCommandInput(nCmdID, pguidCmdGroup, pvaIn);
                // Select is lazy, so the functions only run when Any enumerates them. Any stops at
                // the first Stop, so functions later in the list are not called for that command.
                var ranResults = Commands.Select(command => command(input, Editor));
                // Returning S_OK without calling the next target consumes the command, so Visual
                // Studio does not process the keystroke as well.
                if (ranResults.Any(result => result == TextEditorCommandResult.Stop)) return VSConstants.S_OK;
            }
            {
                using var _2 = new LogTaskPerformance(nameof(TextEditorCommandHandler) + ".Next." + nameof(Exec) + " (VS/other extensions)");
                // The next target's result is returned unchanged whenever no function consumed the
                // command.
                hResult = _nextCommandHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            return hResult;
        }
    }
}
