/*
 * Turns FileSystemWatcher notifications for one file into a single parameterless Changed event.
 * The watcher observes the file's directory, filtered to its name, without subdirectories; writes,
 * creation, renames onto the name and watcher errors are all reported alike, so subscribers simply
 * re-read the file.
 */
namespace DorbeFen;

public sealed class FileWatcher : IDisposable
{
    private readonly string _fileName;
    private readonly FileSystemWatcher _watcher;

    public FileWatcher(string file)
    {
        _fileName = Path.GetFileName(file);

        _watcher = new FileSystemWatcher
        {
            Path = Path.GetDirectoryName(file),
            Filter = _fileName,
            NotifyFilter = NotifyFilters.FileName |
                           NotifyFilters.Size |
                           NotifyFilters.LastWrite |
                           NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
        };

        _watcher.Changed += HandleChanged;
        _watcher.Created += HandleChanged;
        _watcher.Renamed += HandleRenamed;
        _watcher.Error += HandleError;
        _watcher.EnableRaisingEvents = true;
    }

    public void Dispose()
    {
        _watcher.Dispose();
    }

    public event EventHandler? Changed;

    private void HandleChanged(
        object sender,
        FileSystemEventArgs args)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void HandleRenamed(object sender, RenamedEventArgs args)
    {
        // Only a rename whose new name is this file counts; renaming it away does not.
        if (args.Name.EqualsIgnoreCase(_fileName))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void HandleError(object sender, ErrorEventArgs args)
    {
        // An error such as a buffer overflow can mean lost notifications, so it forces a re-read.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
