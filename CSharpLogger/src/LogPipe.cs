using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CSharpLogger.Common;

namespace CSharpLogger;

/// A log pipe is an object that represents a log pipeline.
/// Log entries is passed through one handler after the other to produce a log result.
public record LogPipe
{
    public LogPipe(ImmutableList<Func<LogPipe, LogEntry, LogPipeResult>> handlers,
                   ImmutableList<(string name, object value)> attachedProperties,
                   LogHistory history,
                   LogSpam spam,
                   LogOptions options,
                   ILogDestination destination)
    {
        Handlers = handlers;
        AttachedProperties = attachedProperties;
        History = history;
        Spam = spam;
        Options = options;
        Destination = destination;
    }

    public ImmutableList<Func<LogPipe, LogEntry, LogPipeResult>> Handlers { get; init; }

    public ImmutableList<(string name, object value)> AttachedProperties { get; init; }

    public LogHistory History { get; init; }

    public LogSpam Spam { get; init; }

    public LogOptions Options { get; init; }

    public ILogDestination Destination { get; init; }

    public const int TickIntervalMs = 100;
    /// <summary>
    /// Each thread sees its own property list, starting empty. Records produced by a
    /// with-expression share this same ThreadLocal instance, so every copy of the pipe reads and
    /// writes the same per-thread values.
    /// </summary>
    public ThreadLocal<ImmutableList<(string name, object value)>> _threadProperties { get; init; } = new(() => ImmutableList<(string name, object value)>.Empty);
    public ImmutableList<(string name, object value)> ThreadProperties
    {
        get
        {
            return _threadProperties.Value!;
        }
        set
        {
            // The assignment only affects the calling thread; other threads keep their own lists.
            _threadProperties.Value = value;
        }
    }

    public bool HasErrors => History.HasErrors;

    /// Does the log pipe contain any spam.
    /// Spam is singular log entries that have been repeated in succession. They are not output until the entry changes
    /// or after a period of time has elapse.
    public bool HasSpam => !Spam.IsEmpty;

    /// Time before spam is considered flushed.
    public TimeSpan FlushSpamInterval => Options.FlushSpamInterval;

    /// Gets log entries since the specified time in UTC time.
    public IEnumerable<LogEntry> GetPreviousLogEntriesSince(DateTime dateTimeUtc)
    {
        // History is stored oldest first, so walking it in reverse yields the newest entries first
        // and stops at the first one older than the cutoff. Results come back newest first.
        return
            History.Entries.Reverse()
                .TakeWhile(entry => entry.DateTimeUtc >= dateTimeUtc);
    }

    public bool TryGetPropertyValue(string name,
                                    out object? result)
    {
        return PropertiesFunctions.TryGetPropertyValue(AttachedProperties,
                                                       name,
                                                       out result);
    }

    public bool TryGetThreadPropertyValue<TValue>(string name,
                                                  out TValue? result)
    {
        return PropertiesFunctions.TryGetPropertyValue(ThreadProperties, name, out result);
    }

    public bool TryGetSystemThreadPropertyValue<TValue>(SystemLogEntryProperty property,
                                                        out TValue? result)
    {
        // System properties are stored in the thread property list under the name the enum maps
        // to.
        return TryGetThreadPropertyValue(LogEntryFunctions.GetName(property), out result);
    }

    /// <summary>
    /// Each access builds a new pipe with fresh state. Handlers are appended in call order, so
    /// debug entries are dropped before thread ids are attached, and spam is grouped before entries
    /// reach history and formatting.
    /// </summary>
    public static LogPipe Default =>
        new LogPipe([], [], LogHistory.Empty, LogSpam.Empty, LogOptions.Default, NullDestination.Instance)
           .FilterOutDebugEntries()
           .AttachThreadId()
           .FilterSpam()
           .AddToHistory()
           .FormatExecutionTime()
           .FormatBatchSize();
}

/// Log history.
/// Error count holds count of unique error messages in the given log page.
/// Entries holds the log entries are the given log page.
[DebuggerDisplay("Errors = {ErrorCount}, Entries = {Entries.Count}")]
public class LogHistory(int errorCount,
                        ImmutableList<LogEntry> entries)
{
    [Title("Error count", XShort.Yes)]
    public int ErrorCount { get; } = errorCount;

    [Title("Entries", XShort.Yes)]
    public ImmutableList<LogEntry> Entries { get; } = entries;

    /// Get thread id of the most recent log entry or 0 if no log entries exist.
    public int LastLogEntryThreadId => IsEmpty ? 0 : Entries.Last().ThreadId;

    public bool IsEmpty => Entries.Count == 0;

    public LogEntry GetLastEntry()
    {
        // Throws when history is empty; check IsEmpty first.
        return Entries[Entries.Count - 1];
    }

    /// <summary>
    /// DateTime.MinValue stands in for "no entries", so any real timestamp compares as later.
    /// </summary>
    public DateTime LastEntryDateTimeUtc => IsEmpty ? DateTime.MinValue : GetLastEntry().DateTimeUtc;

    public bool HasErrors => ErrorCount != 0;

    public LogHistory VerifyHasNoErrors()
    {
        // A single recorded error makes this throw, because ErrorCount counts unique error
        // messages rather than total errors.
        if(HasErrors)
        {
            throw new InvalidOperationException("Log history has errors");
        }

        return this;
    }

    /// <summary>
    /// A shared instance; it is not modified because its properties are get-only.
    /// </summary>
    public static LogHistory Empty = new(0, []);
}

public record LogOptions([property: Title("Spam threshold", XShort.Yes)]
                         TimeSpan SpamThreshold,
                         [property: Title("History size, # entries", XShort.Yes)]
                         int HistorySize,
                         [property: Title("Flush spam interval", XShort.Yes)]
                         TimeSpan FlushSpamInterval,
                         [property: Title("Log running operation threshold", XShort.Yes)]
                         TimeSpan LogRunningOperationThreshold,
                         [property: Title("Default log task execution time threshold", XShort.Yes)]
                         TimeSpan DefaultLogTaskExecutionTimeThreshold)
{
    static LogOptions()
    {
        var spamThreshold = TimeSpan.FromSeconds(1);
        var historySize = 1_000;
        // The flush interval is kept well above the spam threshold, so a group is not flushed
        // before repeats within one threshold window can collect.
        Default = new LogOptions(SpamThreshold: spamThreshold,
                                 HistorySize: historySize,
                                 FlushSpamInterval: TimeSpan.FromSeconds(10), // needs to be higher compared to SpamThreshold
                                    LogRunningOperationThreshold: TimeSpan.FromSeconds(3), // Higher since the log message may not have to wait for the
                                 // spamThreshold to be reached and then some. This is only used on when logRunning is true and highlightLogIfLongerRunningThan is set.
                                 DefaultLogTaskExecutionTimeThreshold: TimeSpan
                                     .FromMilliseconds(
                                          30)); // Some arbitrary default.
    }
    public static LogOptions Default;
}

/// <summary>
///     A spam entry: Contains one or more log entries that are common across a time frame.
/// </summary>
/// <param name="logEntries">Log entries with the same identifier. </param>
/// <param name="spamEntryIdentifier">The identifier used to decide which entries the spam entry will contain</param>
public record LogSpamEntry
{
    public LogSpamEntry(ImmutableList<LogEntry> logEntries,
                        string spamEntryIdentifier)
    {
        LogEntries = logEntries;
        SpamEntryIdentifier = spamEntryIdentifier;
    }

    [Title("Log entries", XShort.Yes)]
    public ImmutableList<LogEntry> LogEntries { get; init; }

    [Title("Spam entry identifier", XShort.Yes)]
    public string SpamEntryIdentifier { get; }

    public LogEntry? FirstLogEntry => IsEmpty ? null : LogEntries[0];

    public DateTime StartTimeUtc => IsEmpty ? DateTime.MinValue : LogEntries.First().DateTimeUtc;

    /// <summary>
    /// Any collected entry means there is something to flush; timing is not considered here.
    /// </summary>
    public bool ShouldFlush()
    {
        return !IsEmpty;
    }

    public bool IsEmpty => LogEntries.IsEmpty;

    public bool IsIdenticalLogEntry(LogEntry entry)
    {
        // Entries are grouped only when their identifiers are equal by ordinal string comparison.
        return entry.Identifier == SpamEntryIdentifier;
    }

    /// <summary>
    /// Keeps the identifier but drops the collected entries, so later identical entries still match
    /// this slot.
    /// </summary>
    public LogSpamEntry ToFlushed()
    {
        return new LogSpamEntry([], SpamEntryIdentifier);
    }

    /// <summary>
    /// Only the last repeated entry is emitted, tagged with how many were grouped. For example,
    /// five identical entries produce one output entry with a batch size of 5. Reading this
    /// property on an empty spam entry throws.
    /// </summary>
    public LogEntry OutputEntry => IsEmpty ? throw new InvalidCastException("Spam entry is empty") : LogEntries.Last().AddSystemProperty<int>(SystemLogEntryProperty.BatchSize,
                                                                                                                                            LogEntries.Count);
}

/// Holds the state of the spamming log entries some or all grouped.
/// Every repeated log entry is grouped.
public record LogSpam
{
    public LogSpam(ImmutableList<LogSpamEntry> entries)
    {
        Entries = entries;
    }

    [Title("Entries", XShort.Yes)]
    public ImmutableList<LogSpamEntry> Entries { get; init; }

    public bool IsEmpty => Entries.IsEmpty;

    /// <summary>
    /// Empty slots are skipped, because reading OutputEntry on them would throw.
    /// </summary>
    public IEnumerable<LogEntry> OutputEntries => Entries.Where(spamEntry => !spamEntry.IsEmpty)
                                                         .Select(spam => spam.OutputEntry);

    public static LogSpam Empty = new([]);

    public bool ContainsIdenticalEntry(LogEntry entry)
    {
        return Entries.Any(spamEntry => spamEntry.IsIdenticalLogEntry(entry));
    }

    /// <summary>
    /// Lookup is by identifier, so at most the first matching slot is returned.
    /// </summary>
    public bool TryGetLogSpamEntry(string identifier, out LogSpamEntry? result)
    {
        return CSharpLogger.Common.Collections.TryGet(Entries,
                                                      entry => entry.SpamEntryIdentifier ==
                                                          identifier,
                                                      out result);
    }
}
