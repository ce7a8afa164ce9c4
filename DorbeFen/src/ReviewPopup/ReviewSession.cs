using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DorbeFen.ReviewPopup
{
    /// <summary>
    /// Separates popup actions from solution synchronization and document mutation.
    /// </summary>
    public sealed class ReviewSession
    {
        /// <summary>
        /// Captures the refresh result and document mutation boundary owned by the presentation layer.
        /// </summary>
        public ReviewSession(ImmutableList<ReviewedFile> files,
                             ReviewedFile activeFile,
                             Action<ReviewedFile> open,
                             Action<IEnumerable<string>> keep,
                             Action<IEnumerable<string>> undo)
        {
            _open = open;
            _keep = keep;
            _undo = undo;
            Files = files;
            ActiveFile = activeFile;
        }

        /// <summary>
        /// Visible files whose rows may be confirmed or restored.
        /// </summary>
        public ImmutableList<ReviewedFile> Files { get; private set; }
        public ReviewedFile ActiveFile { get; private set; }

        /// <summary>
        /// Raised after an action or refresh changes presentation state.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Raised after a refresh identifies the file of the active document.
        /// </summary>
        public event Action ActiveFileActivated;

        /// <summary>
        /// Asks VS to display an existing file; the caller owns the visibility restoration boundary.
        /// </summary>
        public void Open(ReviewedFile file)
        {
            CSharpLogger.LoggerFunctions.Log($"Opening file from the review popup. file=" + file.Path.Quoted());
            ActiveFile = file;
            _open(file);
            Changed?.Invoke();
        }

        /// <summary>
        /// Accepts the selected review change without touching unrelated tracking diffs.
        /// </summary>
        public void Keep(ImmutableList<ReviewedFile> files)
        {
            CSharpLogger.LoggerFunctions.Log($"Keeping files from the review popup. files=" + ReviewSessionFunctions.ToLogText(files));
            _keep(files.Select(file => file.FullPath));
            Remove(files);
        }

        /// <summary>
        /// Restores the selected review change in the document before hiding stale rows.
        /// </summary>
        public void Undo(ImmutableList<ReviewedFile> files)
        {
            CSharpLogger.LoggerFunctions.Log($"Undoing files from the review popup. files=" + ReviewSessionFunctions.ToLogText(files));
            _undo(files.Select(file => file.FullPath));
            Remove(files);
        }

        /// <summary>
        /// Updates the closed snapshot from synchronization already performed outside the view models.
        /// </summary>
        public void UpdateFiles(ImmutableList<ReviewedFile> files,
                                string activeFilePath,
                                bool activeDocumentActivated = false)
        {
            // A null or unmatched active path gives a null ActiveFile.
            var activeFile = files.FirstOrDefault(file => PathFunctions.PathEquals(file.FullPath, activeFilePath));
            // Compares paths rather than instances, so a rebuilt entry for the same file does not
            // count as a change of active file.
            var activeFileChanged = !PathFunctions.PathEquals(ActiveFile?.FullPath, activeFile?.FullPath);

            // Changed is raised only when the sequence or the active entry differs, so an
            // identical refresh does not rebuild view models.
            if (!Files.SequenceEqual(files) || !Equals(ActiveFile, activeFile))
            {
                Files = files;
                ActiveFile = activeFile;
                Changed?.Invoke();
            }

            // Re-activating the same document still raises ActiveFileActivated, letting the list
            // jump back to it.
            if (activeFileChanged || activeDocumentActivated)
            {
                ActiveFileActivated?.Invoke();
            }
        }

        private void Remove(ImmutableList<ReviewedFile> resolved)
        {
            // The index is captured before removal so the active entry can move to the row that
            // takes its place.
            var activeIndex = Files.IndexOf(ActiveFile);
            // Paths are normalised to forward slashes and compared case-insensitively, so variant
            // spellings of one file all match.
            var paths = resolved.Select(file => file.FullPath.ToForwardSlashPath())
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
            Files = Files.RemoveAll(file => paths.Contains(file.FullPath.ToForwardSlashPath()));

            if (ActiveFile is not null && paths.Contains(ActiveFile.FullPath.ToForwardSlashPath()))
            {
                // Example: active at index 4 of 5 and that row removed leaves 4 files, so Min(4,
                // 3) selects index 3; an empty list gives null.
                ActiveFile = Files.ElementAtOrDefault(Math.Min(activeIndex, Files.Count - 1));
            }
            Changed?.Invoke();
        }

        private readonly Action<ReviewedFile> _open;
        private readonly Action<IEnumerable<string>> _keep;
        private readonly Action<IEnumerable<string>> _undo;
    }
}
