using System;
using System.Collections.Immutable;
using CSharpLogger.Common;

namespace CSharpLogger;

/// <summary>
/// Where a pipe hands its entries. It works by side effect: the pipe keeps no result.
/// </summary>
public interface ILogDestination
{
    void Write(LogEntry entry);
}

public sealed class NullDestination : ILogDestination
{
    public static readonly NullDestination Instance = new();

    public void Write(LogEntry entry)
    {
    }
}

public sealed class LogBuffer : ILogDestination
{
    /// <summary>
    /// A new buffer on every read, so two loggers never share entries.
    /// </summary>
    public static LogBuffer Empty => new();

    private ImmutableList<LogEntry> entries = [];

    public ImmutableList<LogEntry> Entries => entries;

    public void Write(LogEntry entry)
    {
        // The timer thread writes too, so the list is swapped atomically.
        ImmutableInterlocked.Update(ref entries, list => list.Add(entry));
    }
}

public sealed class MultiLogDestination(ImmutableList<ILogDestination> destinations) : ILogDestination
{
    public ImmutableList<ILogDestination> Destinations { get; } = destinations;

    public void Write(LogEntry entry)
    {
        foreach (var destination in Destinations)
        {
            destination.Write(entry);
        }
    }
}

/// <summary>
/// Writes each entry as a text line to a Visual Studio Output pane, creating the pane on first use.
/// </summary>
public sealed class OutputPaneDestination(Guid paneGuid, string paneName) : ILogDestination
{
    public void Write(LogEntry entry)
    {
        entry.ToLogEntryText().WriteToOutputPane(paneGuid, paneName);
    }
}
