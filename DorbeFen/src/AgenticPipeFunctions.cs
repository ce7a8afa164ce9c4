/*
 * Runs a named-pipe server through which another process asks for file tool calls (read, write,
 * edit, remove, rename), runs them in Visual Studio on the UI thread, and writes result lines
 * back. StartAgenticPipe keeps an instance of the ".owner" pipe open while
 * AcceptAgenticPipeClientsAsync serves the base pipe name, and restarts both after any failure
 * until cancelled. Each connection carries one length-prefixed JSON request, handled on its own
 * task within 60 seconds. File changes go through the open text buffer with tracked review diffs,
 * or, for closed files, through review diffs rebuilt from the original text and a direct disk
 * write. Edits find their old text with a whitespace-agnostic regex, need exactly one match and no
 * overlaps, and are applied from the end of the text backwards.
 */
using CSharpLogger;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorbeFen
{
    public static class AgenticPipeFunctions
    {
        public static async Task StartAgenticPipe(this string solutionDirectory, CancellationToken cancellationToken)
        {
            // A null or blank directory starts no listener at all.
            if (solutionDirectory.IsNullOrWhiteSpace())
                return;
            // Awaiting TaskScheduler.Default moves the rest of the method onto the thread pool, so
            // the endless loop below never runs on the caller's thread.
            await TaskScheduler.Default;
            LoggerFunctions.Log($"Starting agentic pipe. {nameof(solutionDirectory)}={solutionDirectory.Quoted()}");
            string pipeName = NamedPipes.GetPipeNameFromDirectory(solutionDirectory);

            // Each pass creates a fresh owner instance and listener, so a failure anywhere below
            // restarts both.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using NamedPipeServerStream server =
                        await NamedPipes.CreatePipeServerAsync(pipeName + ".owner", PipeDirection.InOut, cancellationToken)
                            .ConfigureAwait(false);
                    // The owner instance declared above stays open for as long as clients are
                    // accepted, and it is disposed when this call returns or throws.
                    await pipeName.AcceptAgenticPipeClientsAsync(solutionDirectory, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Exceptions raised while shutdown is requested end the listener quietly
                    // instead of being logged.
                    return;
                }
                catch (Exception exception)
                {
                    // Any other failure is logged, and the loop starts over.
                    LoggerFunctions.LogError($"Agentic pipe {pipeName} failed; restarting the listener.", exception);
                }
            }
        }

        /// <summary>
        /// Keeps one server instance waiting at all times. A connected instance is handed to a
        /// client task, and a new instance is created for the next client, so clients run
        /// concurrently. On exit, for any reason, it cancels the client tasks and waits for them.
        /// </summary>
        private static async Task AcceptAgenticPipeClientsAsync(this string pipeName, string solutionDirectory, CancellationToken cancellationToken)
        {
            using CancellationTokenSource connectionCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token lets the finally block stop every client task without cancelling
            // the caller's token.
            CancellationToken connectionToken = connectionCancellation.Token;
            List<Task> clients = new List<Task>();
            // Null whenever no waiting instance is owned here, so the finally block never disposes
            // a stream that belongs to a client task.
            NamedPipeServerStream? server = null;
            try
            {
                server = await NamedPipes.CreatePipeServerAsync(pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, connectionToken)
                    .ConfigureAwait(false);
                while (!connectionToken.IsCancellationRequested)
                {
                    NamedPipeServerStream client;
                    using CancellationTokenRegistration _ =
                        connectionToken.Register(server.Dispose);
                    // The wait itself gets no token. Cancellation instead disposes the waiting
                    // instance through the registration above, which ends the wait.
                    await server.WaitForConnectionAsync(CancellationToken.None).ConfigureAwait(false);
                    client = server;
                    // Ownership passes to the client. Clearing the field keeps the finally block
                    // and the next pass from disposing it.
                    server = null;
                    try
                    {
                        // The next instance exists before the client task starts, so a second
                        // client can connect while the first is served.
                        server = await NamedPipes
                            .CreatePipeServerAsync(pipeName, PipeDirection.InOut,
                                NamedPipeServerStream.MaxAllowedServerInstances, connectionToken)
                            .ConfigureAwait(false);
                        // Finished client tasks are dropped so the list doesn't grow with every
                        // connection.
                        clients.RemoveAll(task => task.IsCompleted);
                        clients.Add(Task.Run(() => client.ExecuteAgenticPipeClientAsync(solutionDirectory, connectionToken)));
                    }
                    catch
                    {
                        // The connected stream hasn't reached a task yet, so it is disposed here
                        // before the exception leaves the loop.
                        client.Dispose();
                        throw;
                    }
                }
            }
            finally
            {
                // Cancel first so running clients stop, then release the waiting instance. Client
                // tasks catch their own exceptions, so waiting for them doesn't replace an
                // exception already leaving this method.
                connectionCancellation.Cancel();
                server?.Dispose();
                await Task.WhenAll(clients).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Owns and disposes the connected stream. Reads and writes in the request pass no token,
        /// so the 60-second limit acts by disposing the stream. For example, a client that connects
        /// and never sends anything is cut off after 60 seconds.
        /// </summary>
        private static async Task ExecuteAgenticPipeClientAsync(this NamedPipeServerStream server, string solutionDirectory, CancellationToken cancellationToken)
        {
            using (server)
            using (CancellationTokenSource requestCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                requestCancellation.CancelAfter(TimeSpan.FromSeconds(60));
                using CancellationTokenRegistration _ =
                    requestCancellation.Token.Register(server.Dispose);
                try
                {
                    await server.ExecuteAgenticPipeRequestAsync(solutionDirectory, requestCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // A timeout lands here, because only the 60-second token is cancelled and the
                    // caller's token is not.
                    LoggerFunctions.LogError("Agentic pipe client disconnected or timed out.", exception);
                }
            }
        }

        /// <summary>
        /// Handles exactly one request per connection: one length-prefixed UTF-8 JSON message in,
        /// one line out per result item. On failure a single "Error:" line is sent, unless the
        /// token is cancelled, because then the stream has already been disposed.
        /// </summary>
        private static async Task ExecuteAgenticPipeRequestAsync(this NamedPipeServerStream server, string solutionDirectory, CancellationToken cancellationToken)
        {
            try
            {
                string json = (await server.ReadWithLengthPrefixAsync(CancellationToken.None).ConfigureAwait(false)).ToUtf8String();
                // Paths are made absolute before execution, so the tools and the logged request
                // both show full paths.
                IToolCallRequest toolCallRequest = json.DeserializeJson<PipeToolCallRequest>()!.ToolCallRequest
                    .ResolveFilePath(solutionDirectory);
                LoggerFunctions.Log($"{toolCallRequest.GetType().Name} received:\n{toolCallRequest}");
                using LogTaskPerformance logTask = new LogTaskPerformance(nameof(ExecuteAgenticPipeRequestAsync));
                // ToList materialises the result once, because it is both written to the pipe and
                // logged, and a read returns a lazy query.
                List<string> output = (await toolCallRequest.ExecuteToolCallAsync(cancellationToken).ConfigureAwait(false)).ToList();
                foreach (string item in output)
                    await server.WriteLine(item, CancellationToken.None).ConfigureAwait(false);
                // Blocks until the client has read everything, so the stream isn't disposed under
                // an unread reply.
                server.WaitForPipeDrain();
                logTask.TaskResult = "Executed " + toolCallRequest.GetType().Name + ":\n" +
                    output.WithIndent().JoinLines();
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                LoggerFunctions.LogError("Agentic pipe request failed.", exception);
                // The client gets the exception message as its only reply line.
                await server.WriteLine("Error: " + exception.Message, CancellationToken.None).ConfigureAwait(false);
                server.WaitForPipeDrain();
            }
        }

        /// <summary>
        /// Any relative file path the assistant sends is relative to the open solution folder, so resolve it against
        /// <paramref name="solutionDirectory"/> before it reaches the tools.
        /// </summary>
        public static IToolCallRequest ResolveFilePath(this IToolCallRequest request, string solutionDirectory)
        {
            // Each path-carrying request is rebuilt with the path resolved and its other fields
            // copied unchanged. Other request types throw, and that failure reaches the client as
            // an error line.
            return request switch
            {
                ReadFileArguments read => new ReadFileArguments(
                    read.Path.GetFullPathRelativeTo(solutionDirectory), read.Offset, read.Limit),
                WriteFileArguments write => new WriteFileArguments(
                    write.Path.GetFullPathRelativeTo(solutionDirectory), write.Content),
                EditFileArguments edit => new EditFileArguments(
                    edit.Path.GetFullPathRelativeTo(solutionDirectory), edit.Edits),
                RemoveFileArguments remove => new RemoveFileArguments(
                    remove.Path.GetFullPathRelativeTo(solutionDirectory)),
                RenameFileArguments rename => new RenameFileArguments(
                    rename.Path.GetFullPathRelativeTo(solutionDirectory), rename.NewName),
                _ => throw new InvalidOperationException(request.GetType().Name),
            };
        }

        /// <summary>
        /// Waits for the UI thread, timing that wait separately, then dispatches by request type.
        /// Single-result tools are wrapped in one-element arrays, while a read yields many lines.
        /// </summary>
        public static async Task<IEnumerable<string>> ExecuteToolCallAsync(this IToolCallRequest request, CancellationToken cancellationToken)
        {
            using (new LogTaskPerformance("AgenticPipe.WaitForUIThread"))
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            using LogTaskPerformance logTask = new LogTaskPerformance("AgenticPipe.ExecuteToolCall (UI)");
            // Checked after the switch because waiting for the UI thread can use up the request's
            // 60 seconds.
            cancellationToken.ThrowIfCancellationRequested();
            return request switch
            {
                WriteFileArguments write => new[] { await write.ExecuteWriteFileAsync().ConfigureAwait(false) },
                EditFileArguments edit => new[] { await edit.ExecuteEditFileAsync().ConfigureAwait(false) },
                ReadFileArguments read => await read.ExecuteReadFileAsync().ConfigureAwait(false),
                RemoveFileArguments remove => new[] { remove.ExecuteRemoveFile() },
                RenameFileArguments rename => new[] { await rename.ExecuteRenameFileAsync(cancellationToken).ConfigureAwait(false) },
                _ => throw new InvalidOperationException("Unknown tool call request: " + request.GetType().Name),
            };
        }

        /// <summary>
        /// Renames the file through the project, then updates the review state so its diffs follow
        /// the file to the new path returned by the rename.
        /// </summary>
        public static async Task<string> ExecuteRenameFileAsync(this RenameFileArguments request, CancellationToken cancellationToken)
        {
            string file = request.FullPath;
            string newFile = await VisualStudio.RenameProjectFileAsync(file, request.NewName).ConfigureAwait(false);
            // The rename call resumed without the UI context, so the review update first switches
            // back to the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            cancellationToken.ThrowIfCancellationRequested();
            ReviewDiff.SetInstance(ReviewDiffFunctions.RenameFile(
                ReviewDiff.Instance, file, newFile, VisualStudio.GetSolutionDirectoryOrEmpty()));
            return "Renamed " + file.Quoted() + " to " + newFile.Quoted() + " in Visual Studio";
        }

        /// <summary>
        /// Deletes the file, closes any open document for it without saving, and drops its review
        /// entries. Removing a missing file still succeeds; the message only reports that it didn't
        /// exist.
        /// </summary>
        public static string ExecuteRemoveFile(this RemoveFileArguments request)
        {
            using (new LogTaskPerformance("AgenticPipe.RemoveFile"))
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteRemoveFile));
                string file = request.FullPath;
                bool existed = Files.FileExists(file);
                Files.DeleteFileIfExists(file);
                VisualStudio.CloseOpenedDocumentWithoutSaving(file);
                ReviewDiff.RemoveInstanceFiles(new[] { file });
                return (existed
                    ? "The file " + file.Quoted() + " has been deleted"
                    : "The file " + file.Quoted() + " didn't exist");
            }
        }

        /// <summary>
        /// The open buffer's current text, including unsaved changes, wins over the disk contents.
        /// Buffer lines are split keeping their breaks and then lose one trailing newline each.
        /// Skip and Take select a window: with OffsetIndex 10 and Limit 5 the result is lines at
        /// indices 10 to 14, and a null Limit means to the end.
        /// </summary>
        public static async Task<IEnumerable<string>> ExecuteReadFileAsync(this ReadFileArguments request)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            using LogTaskPerformance logTask = new LogTaskPerformance("AgenticPipe.ReadFile");
            string file = request.FullPath;
            return (VisualStudio.TryGetOpenedTextBuffer(file, out ITextBuffer? buffer)
                ? buffer!.CurrentText.SplitLinesKeepingLineBreaks().Select(Strings.TrimOneTrailingNewLine)
                : Files.ReadAllLines(file))
                .Skip(request.OffsetIndex).Take(request.Limit ?? int.MaxValue);
        }

        /// <summary>
        /// The verb only changes the wording of the reply.
        /// </summary>
        public static Task<string> ExecuteWriteFileAsync(this WriteFileArguments request) => ExecuteFileChangeAsync(request, "Wrote");

        /// <summary>
        /// The verb only changes the wording of the reply.
        /// </summary>
        public static Task<string> ExecuteEditFileAsync(this EditFileArguments request) => ExecuteFileChangeAsync(request, "Edited");

        /// <summary>
        /// The new content of a write, given the line breaks of the existing text. For an edit, the replaced text gets those line
        /// breaks as well, the rest of the text is kept as it is.
        /// </summary>
        public static string GetChangedText(this IFileChangeRequest request, string text)
        {
            // A write takes over the existing text's line breaks, while an edit replaces matched
            // spans within the existing text.
            using (new LogTaskPerformance("AgenticPipe.GetChangedText (match/replace)"))
                return request switch
                {
                    WriteFileArguments write => write.Content.MatchLineBreaksOf(text),
                    EditFileArguments edit => edit.Edits.ApplyToText(text),
                    _ => throw new InvalidOperationException("Unknown file change request: " + request.GetType().Name),
                };
        }

        /// <summary>
        /// Takes one of two paths. An open buffer is changed in place with tracking diffs and
        /// saved. Otherwise the file on disk is changed through ApplyClosedFileChange, and the
        /// resulting review becomes the shared instance.
        /// </summary>
        private static async Task<string> ExecuteFileChangeAsync(IFileChangeRequest request, string verb)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            using LogTaskPerformance logTask = new LogTaskPerformance("AgenticPipe.ChangeFile");
            string file = request.FullPath;
            string solutionDirectory = VisualStudio.GetSolutionDirectoryOrEmpty();

            if (VisualStudio.TryGetOpenedTextBuffer(file, out ITextBuffer? buffer))
            {
                // The new text is computed from the buffer's current text, so unsaved editor
                // changes are part of the base.
                string text = request.GetChangedText(buffer!.CurrentText);
                // The buffer is tracked before the change is applied, so the change is recorded as
                // tracking diffs for this buffer.
                ReviewDiff.SetInstance(ReviewDiffFunctions.TrackFile(ReviewDiff.Instance, buffer, solutionDirectory));
                ReviewDiff bufferReview = ReviewDiffFunctions.ApplyWithTrackingDiffs(ReviewDiff.Instance, buffer, text,
                    VisualStudio.GetTextDifferencingService());
                ReviewDiff.SetInstance(bufferReview);
                // The reported count is the buffer's net tracking diffs after this change, not
                // only the ones this change added.
                int changeCount = bufferReview.TrackingDiffsByBuffer[buffer!].Count();
                using (new LogTaskPerformance("AgenticPipe.SaveOpenedDocument"))
                    VisualStudio.SaveOpenedDocument(file);
                // With no view showing the buffer, the saved snapshot is marked as the current one
                // and the buffer stops being tracked.
                if (ReviewDiffFunctions.GetOpenedViewCount(buffer) == 0)
                {
                    ReviewDiffFunctions.SetLastSavedSnapshot(buffer, buffer.CurrentSnapshot);
                    ReviewDiff.UntrackInstanceFile(buffer);
                }
                return $"{verb} {file.Quoted()}: {changeCount} net review diff(s) saved in the existing buffer without activating an editor";
            }

            (ReviewDiff review, int diffCount) = ReviewDiff.Instance.ApplyClosedFileChange(request, solutionDirectory,
                VisualStudioTextDiffProvider.Instance);
            // The shared review is replaced only after ApplyClosedFileChange has written the file,
            // so a failed write leaves it unchanged.
            ReviewDiff.SetInstance(review);
            return $"{verb} {file.Quoted()}: {diffCount} review diff(s) saved on disk without opening an editor";
        }

        /// <summary>
        /// Applies an agentic file change to a file no editor is opened for: saves review diffs between the original text and the
        /// new text, and writes the new text to disk in the file's encoding. Rejects the change if the file still has tracked
        /// changes, or if its saved review diffs no longer fit its text.
        /// </summary>
        public static (ReviewDiff Review, int DiffCount) ApplyClosedFileChange(
            this ReviewDiff review, IFileChangeRequest request, string solutionDirectory, ITextDiffProvider diffProvider)
        {
            using (new LogTaskPerformance("AgenticPipe.ChangeClosedFile"))
            {
                string file = request.FullPath;
                // Only a write may create a file; every other change needs it to exist already.
                if (request is not WriteFileArguments)
                    Files.VerifyFileExists(file);
                bool existed = Files.FileExists(file);
                // A missing file reads as empty text. The encoding is kept so the new text is
                // written back the same way.
                string text = Files.ReadAllTextOrEmpty(file, out Encoding? encoding);
                string newText = request.GetChangedText(text);
                // An unchanged existing file is a no-op. Writing empty content to a missing file
                // still goes on and creates it, because existed is false.
                if (existed && newText == text)
                    return (review, 0);
                // Tracking diffs for this file mean an editor buffer holds changes, so the disk
                // copy isn't overwritten.
                if (review.TrackingDiffs.Any(diff => diff.File.PathEquals(file)))
                    throw new InvalidOperationException(
                        "The file " + file.Quoted() + " still has tracked changes; refusing to overwrite it on disk.");
                // Saved diffs keep relative paths, so each one is resolved to a full path before
                // it is compared with the file.
                ImmutableList<ITextDiff> savedDiffs = review.FileDiffs
                    .Where(diff => ReviewDiffFunctions.GetFullPath(diff, solutionDirectory).PathEquals(file))
                    .Select(diff => diff.Diff).ToImmutableList();
                // Every saved diff must still lie within the current text length; a stale review
                // stops the change before anything is written.
                if (savedDiffs.Any(diff => !ReviewDiffFunctions.FitsIn(diff, text.Length)))
                    throw new InvalidOperationException("The saved review for " + file.Quoted() +
                        " no longer fits its text; resolve the stale review before editing it.");
                // Undoing the saved diffs rebuilds the text from before any reviewed change. The
                // new diffs then run from that baseline to the new text, so repeated edits keep
                // one combined review instead of stacking reviews.
                string originalText = ReviewDiffFunctions.UndoTextDiffs(text, savedDiffs);
                ImmutableList<ITextDiff> diffs = diffProvider.GetDiffs(originalText, newText);
                string reviewPath = file.GetForwardSlashPathRelativeTo(solutionDirectory);
                // Tracking diffs carry over unchanged. This file's saved diffs are replaced by the
                // new set, stored under its forward-slash path relative to the solution.
                var updatedReview = new ReviewDiff(review.TrackingDiffs, review.FileDiffs
                    .RemoveAll(diff => ReviewDiffFunctions.GetFullPath(diff, solutionDirectory).PathEquals(file))
                    .AddRange(diffs.Select(diff => new FileTextDiff(reviewPath, diff))));
                // The disk write comes after every check, so a rejected change never touches the
                // file.
                Files.WriteAllText(file, newText, encoding);

                return (updatedReview, diffs.Count);
            }
        }

        /// <summary>
        /// Applies whitespace agnostic searches in the file text, so the model can include the line breaks in its own mind,
        /// that the file not necessarily uses.
        /// </summary>
        public static string ApplyToText(this IEnumerable<FileEdit> edits, string text)
        {
            // Every edit is located in the same original text, so one edit's result never changes
            // where a later edit matches.
            return edits.ToReplacements(text).VerifyNoOverlaps().ApplyToText(text);
        }

        public static ITextBuffer ApplyToTextBuffer(this IEnumerable<FileEdit> edits, ITextBuffer buffer)
        {
            // Edits are located in the buffer's current text, and all replacements go through one
            // buffer edit.
            return edits.ToReplacements(buffer.CurrentText).VerifyNoOverlaps().ApplyToTextBuffer(buffer);
        }

        public static ITextBuffer ApplyToTextBuffer(this IEnumerable<TextReplacement> replacements, ITextBuffer buffer)
        {
            // One ITextEdit applies every replacement as a single change, with spans taken from
            // the snapshot the edit was created on. A read-only span throws before Apply, so the
            // buffer is left untouched.
            using (var edit = buffer.CreateEdit())
            {
                foreach (TextReplacement replacement in replacements)
                {
                    if (buffer.IsReadOnly(replacement.Span))
                        throw new InvalidOperationException("The open document is read-only.");
                    edit.Replace(replacement.Span, replacement.NewText);
                }
                edit.Apply();
                return buffer;
            }
        }

        public static void ApplyToFile(this IEnumerable<FileEdit> edits, string file)
        {
            string text = Files.ReadAllText(file, out Encoding? encoding);
            // Replacements are located in the text read here. The file overload then reads the
            // file again and writes it back in its own encoding.
            edits.ToReplacements(text).VerifyNoOverlaps().ApplyToFile(file);
        }

        public static void ApplyToFile(this IEnumerable<TextReplacement> replacements, string file)
        {
            string text = Files.ReadAllText(file, out Encoding? encoding);
            Files.WriteAllText(file, replacements.ApplyToText(text), encoding);
        }

        public static string ApplyToText(this IEnumerable<TextReplacement> edits, string text)
        {
            // Applying from the highest Start down keeps earlier positions valid. For "abcdef"
            // with (1,1,"X") and (4,1,"YY"), position 4 gives "abcdYYf" and then position 1 gives
            // "aXcdYYf".
            return edits.OrderByDescending(replacement => replacement.Start)
                .Aggregate(new StringBuilder(text), (result, replacement) =>
                    result.Remove(replacement.Start, replacement.Length).Insert(replacement.Start, replacement.NewText))
                .ToString();
        }

        public static IEnumerable<TextReplacement> ToReplacements(this IEnumerable<FileEdit> edits, string text)
        {
            // Sorting by Start is required, because VerifyNoOverlaps only compares neighbours.
            return edits.Select(edit => edit.ToReplacement(text)).OrderBy(replacement => replacement.Start);
        }

        /// <summary>
        /// Stops early when the search is ambiguous, that the chat interface can repair by sending a larger context as a new search.
        /// </summary>
        private static TextReplacement ToReplacement(this FileEdit edit, string text)
        {
            // Blank old text would match at every position, so it is rejected with a pointer to
            // WriteFile.
            if (edit.OldText.IsNullOrWhiteSpace())
                throw new InvalidOperationException("The old text is empty, use WriteFile to write the whole file.");
            var oldTextPattern = edit.OldText.ToWhitespaceAgnosticRegex();
            Match match = oldTextPattern.Match(text);
            if (!match.Success)
                throw new InvalidOperationException("The old text is not found: " + edit.OldText.Quoted());
            // The second search starts one character after the first match, so overlapping
            // occurrences also count. "aa" in "aaa" matches at 0 and 1 and is rejected.
            if (oldTextPattern.Match(text, match.Index + 1).Success)
                throw new InvalidOperationException(
                    "The old text occurs more than once, include more surrounding lines to make it unique: " + edit.OldText.Quoted());
            // A null new text deletes the match, and new text gets the file's line breaks.
            return new TextReplacement(match.Index, match.Length, (edit.NewText ?? "").MatchLineBreaksOf(text));
        }

        /// <summary>
        /// Treats every run of horizontal whitespace as a space, so the model's copy of the file doesn't have to match the
        /// file's own indentation or line breaks.
        /// </summary>
        private static Regex ToWhitespaceAgnosticRegex(this string text)
        {
            // Lines are joined by a pattern that allows trailing spaces or tabs and then CRLF or a
            // lone LF. For example, "if (x)" and "  y();" give if[ \t]+\(x\), then that separator,
            // then [ \t]*y\(\);.
            return new Regex(text.GetLines().Select((line, index) => line.ToWhitespaceAgnosticPattern(index == 0)).JoinBy(
                @"[ \t]*(?:\r\n|(?<!\r)\n)"));
        }

        private static string ToWhitespaceAgnosticPattern(this string line, bool isFirstLine)
        {
            // If the first line starts with whitespace, the lookbehind makes the match begin at
            // the start of that run of spaces or tabs, not partway into it. Without leading
            // whitespace the match may start mid-line. Later non-empty lines accept any
            // indentation, and empty lines add nothing.
            string spacing = isFirstLine
                ? (line.StartsWithWhiteSpace() ? @"(?<![ \t])[ \t]*" : "") : (line.IsNullOrEmpty() ? "" : @"[ \t]*");
            // Inner whitespace must still be at least one space or tab, so "a  b" becomes a[
            // \t]+b. Words are escaped so regex characters in code match literally.
            return spacing + Regex.Split(line.Trim(), @"\s+").Select(Regex.Escape).JoinBy("[ \\t]+");
        }

        /// <summary>
        /// Fails when two replacements change the overlapping text and their order would decide the final result, there is no
        /// single resolution for that by itself. Replacements that don't overlap, like insertions in shared boundaries between them,
        /// are fine.
        /// </summary>
        private static IEnumerable<TextReplacement> VerifyNoOverlaps(this IEnumerable<TextReplacement> sortedReplacements)
        {
            // Materialised once, so the pairs below and the returned sequence come from the same
            // list.
            ImmutableList<TextReplacement> replacements = sortedReplacements.ToImmutableList();
            foreach ((TextReplacement previous, TextReplacement next) in replacements.Zip(replacements.Skip(1),
                (previous, next) => (previous, next)))
            {
                // With sorted input, neighbours are enough: if a span doesn't reach the next
                // start, it can't reach any later one. (0,5) followed by (5,2) passes because 5 is
                // not greater than 5, while (0,5) followed by (4,1) throws.
                if (previous.Span.End > next.Start)
                    throw new InvalidOperationException("Some edits change overlapping text, merge them into one edit.");
            }
            return replacements;
        }
    }
}
