using System.Collections.Immutable;

namespace CSharpLogger;

/// <summary>
///     A log pipeline function result. Contains the new pipeline containing state specific to the function and also the
///     entries created for this pipeline step.
/// </summary>
/// <param name="outputEntries">Entries to send to the destination</param>
public class LogPipeResult(LogPipe newPipe, ImmutableList<LogEntry> outputEntries)
{
    public LogPipe NewPipe { get; } = newPipe;

    public ImmutableList<LogEntry> OutputEntries { get; } = outputEntries;

    /// Terminating a pipe is achieved by not passing on log event to the rest of the pipe.
    public static LogPipeResult Terminate(LogPipe pipe)
    {
        return new LogPipeResult(pipe, []);
    }

    /// <summary>
    /// A result with no output entries counts as terminating, so the remaining handlers do not
    /// receive the entry.
    /// </summary>
    public bool IsTerminating => OutputEntries.Count == 0;
}
