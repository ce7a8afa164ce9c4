using System;
using System.Collections.Immutable;
using CSharpLogger.Common;

namespace CSharpLogger;

/// <summary>
/// One log entry: a title, named properties and the UTC time it was made. System values such as
/// the kind are stored as properties named after the SystemLogEntryProperty member.
/// </summary>
public record LogEntry
{
    public LogEntry(string title, ImmutableList<(string Name, object Value)>? properties = null, DateTime? dateTimeUtc = null)
    {
        Title = title;
        Properties = properties ?? [];
        DateTimeUtc = dateTimeUtc ?? DateTime.UtcNow;
    }

    public LogEntry(string title, SystemLogEntryKind kind)
        : this(title, [(SystemLogEntryProperty.Kind.GetName(), kind)])
    {
    }

    public string Title { get; init; }

    public ImmutableList<(string Name, object Value)> Properties { get; init; }

    public DateTime DateTimeUtc { get; init; }

    /// <summary>
    /// The spam key: the kind and the title without its quoted parts, so entries that differ only
    /// in quoted values are grouped, while an enter and a leave entry of one function are not.
    /// </summary>
    public string Identifier => (Properties.TryGetSystemProperty(SystemLogEntryProperty.Kind, out SystemLogEntryKind kind) ? kind + ": " : "") + Title.RemoveQuotedParts();

    public int ThreadId => Properties.TryGetSystemProperty(SystemLogEntryProperty.ThreadId, out int threadId) ? threadId : 0;

    public bool IsError => IsKindOf(SystemLogEntryKind.Error);

    public bool IsWatch => IsKindOf(SystemLogEntryKind.Watch);

    public bool IsKindOf(SystemLogEntryKind kind)
    {
        return Properties.TryGetSystemProperty(SystemLogEntryProperty.Kind, out SystemLogEntryKind entryKind) && entryKind == kind;
    }

    public bool HasMeasuredExecutionTime => Properties.TryGetSystemProperty(SystemLogEntryProperty.ExecutionTime, out TimeSpan _);

    public TimeSpan ExecutionTime => Properties.TryGetSystemProperty(SystemLogEntryProperty.ExecutionTime, out TimeSpan time) ? time : TimeSpan.Zero;

    public int BatchSize => Properties.TryGetSystemProperty(SystemLogEntryProperty.BatchSize, out int batchSize) ? batchSize : 0;

    /// <summary>
    /// Titles are written as they are, so quoted Windows paths stay readable.
    /// </summary>
    public static readonly char[] LogEntryTitleEscapeCharacters = [];

    /// <summary>
    /// String values are written inside quotes, so a quote in the value is escaped.
    /// </summary>
    public static readonly char[] LogEntryPropertyValueEscapeCharacters = ['"'];

    public void LogToDestination(ILogDestination destination)
    {
        destination.Write(this);
    }
}
