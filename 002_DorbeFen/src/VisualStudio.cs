using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;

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
        public char? TypedChar => IsCharactedTyped ? (char)(ushort)Marshal.GetObjectForNativeVariant(PvaIn) : null;
        /// <summary>
        /// IsEnter and IsTab check only the command id and not the command group, unlike
        /// IsCharactedTyped.
        /// </summary>
        public bool IsEnter => CommandId == 3;
        public bool IsTab => CommandId == 4;
        public bool IsBacktick => TypedChar == '`';
        public bool IsCharactedTyped => CommandGroupGuid == VSConstants.VSStd2K && CommandId == 1;
        public bool TryGetTypedChar(out char result)
        {
            if (IsCharactedTyped)
            {
                result = (char)(ushort)Marshal.GetObjectForNativeVariant(PvaIn);
                return true;
            }

            result = '\0';
            return false;
        }
    }

    public readonly struct TextEditorCommandResult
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
}
