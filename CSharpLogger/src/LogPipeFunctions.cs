/*
 * Builds and runs an immutable logging pipeline. Each entry is merged with the pipe's attached and
 * thread properties, then passes through an ordered handler list that can transform, multiply,
 * hold back or drop it, and whatever survives is written to the destination. Most functions return
 * a changed copy of the LogPipe record, while the thread-property functions assign
 * ThreadProperties on the given pipe. Spam handling keeps a bounded history of entries, holds
 * repeats back as LogSpam, and releases them when a different entry arrives or when a tick calls
 * WriteSpam.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using CSharpLogger.Common;

namespace CSharpLogger;

public static class LogPipeFunctions
{
    public static LogPipe WriteLogEntry(this LogPipe pipe, LogEntry logEntry)
    {
        // Properties are merged in the order attached, then thread, then the entry's own, with
        // each later list passed to AddOrOverride.
        var properties = pipe.AttachedProperties.AddOrOverride(pipe.ThreadProperties).AddOrOverride(logEntry.Properties);
        var logEntries = logEntry.WithProperties(properties).ToSingleImmutableList();
        // Handlers run in list order, and each handler receives every entry the previous one
        // produced, so a handler that outputs two entries doubles the next handler's input.
        foreach (var handler in pipe.Handlers)
        {
            ImmutableList<LogEntry> HandleInputBatch(ImmutableList<LogEntry> inputBatch)
            {
                var outputBatch = ImmutableList<LogEntry>.Empty;
                foreach (var input in inputBatch)
                {
                    var result = handler.Invoke(pipe, input);
                    // The pipe a handler returns is the one the next input and the next handler
                    // see; this is how history and spam state carry through a single write, and
                    // the final pipe is what the caller gets back.
                    pipe = result.NewPipe;
                    outputBatch = outputBatch.AddRange(result.OutputEntries);
                }

                return outputBatch;
            }

            logEntries = HandleInputBatch(logEntries);
            if (logEntries.Count == 0)
            {
                // handlers can terminate the pipe, so we check the log entries after each handler.
                return pipe;
            }
        }

        foreach (var entry in logEntries)
        {
            // Surviving entries reach the destination only after every handler has run, one at a
            // time and in order.
            entry.LogToDestination(pipe.Destination);
        }

        return pipe;
    }

    public static LogPipe HandleLogPipeTick(this LogPipe pipe, int tickCount)
    {
        // A zero interval means spam filtering is off, so ticks flush nothing.
        if (pipe.Options.FlushSpamInterval != TimeSpan.Zero)
        {
            RunIfHitsDelay(logPipe => logPipe.WriteSpam(), pipe.FlushSpamInterval);
        }

        return pipe;

        void RunIfHitsDelay(Func<LogPipe, LogPipe> action, TimeSpan delay)
        {
            var delayMilliseconds = delay.Ticks / TimeSpan.TicksPerMillisecond;
            // The action runs on ticks whose count is a multiple of delay divided by the tick
            // interval. For a 100 ms tick interval, a 1050 ms delay gives 10, so it runs every
            // 10th tick. A delay no longer than the tick interval runs on every tick.
            if (delayMilliseconds > LogPipe.TickIntervalMs && tickCount % (delayMilliseconds / LogPipe.TickIntervalMs) != 0)
            {
                return;
            }
            // Reassigns the captured pipe, so HandleLogPipeTick returns the pipe the action
            // produced.
            pipe = action(pipe);
        }
    }

    public static LogPipe AttachScope(this LogPipe pipe, string name)
    {
        return pipe.AttachSystemProperty(SystemLogEntryProperty.Scope, name);
    }

    public static LogPipe AttachSystemProperty(this LogPipe pipe, SystemLogEntryProperty property, object value)
    {
        return pipe.AttachProperty(property.GetName(), value);
    }

    public static LogPipe AttachProperty(this LogPipe pipe, string name, object value)
    {
        // A null value throws InvalidOperationException naming the property.
        return pipe with
        {
            AttachedProperties = pipe.AttachedProperties.SetProperty(name, value ?? throw new InvalidOperationException($"Property {name.Quoted()} value can't be null"))
        };
    }

    public static void AttachThreadProperty(this LogPipe pipe, string name, object value)
    {
        // Assigns on the given pipe instead of returning a copy, so later writes through this pipe
        // instance see the change.
        pipe.ThreadProperties = pipe.ThreadProperties.SetProperty(name, value);
    }

    public static void AttachSystemThreadProperty(this LogPipe pipe, SystemLogEntryProperty property, object value)
    {
        pipe.AttachThreadProperty(property.GetName(), value);
    }
    
    public static void AttachThreadScope(this LogPipe pipe, string name)
    {
        pipe.AttachSystemThreadProperty(SystemLogEntryProperty.Scope, name);
    }
    
    public static LogPipe FormatExecutionTime(this LogPipe pipe)
    {
        return pipe.AddHandler(FormatExecutionTime);
    }

    public static LogPipe FormatBatchSize(this LogPipe pipe)
    {
        return pipe.AddHandler(FormatBatchSize);
    }

    public static LogPipe RemoveProperty(this LogPipe pipe, string name)
    {
        return pipe.WithProperties(pipe.AttachedProperties.RemoveProperty(name));
    }
    
    public static void RemoveThreadProperty(this LogPipe pipe, string name)
    {
        pipe.ThreadProperties = pipe.ThreadProperties.RemoveProperty(name);
    }

    public static void RemoveSystemThreadProperty(this LogPipe pipe, SystemLogEntryProperty property)
    {
        pipe.RemoveThreadProperty(property.GetName());
    }

    public static LogPipe RemoveSystemProperty(this LogPipe pipe, SystemLogEntryProperty property)
    {
        return pipe.RemoveProperty(property.GetName());
    }

    public static LogPipe RemoveScope(this LogPipe pipe)
    {
        return pipe.RemoveSystemProperty(SystemLogEntryProperty.Scope);
    }

    public static LogPipe WithProperties(this LogPipe pipe, ImmutableList<(string Name, object Value)> properties)
    {
        return pipe with
        {
            AttachedProperties = properties    
        };
    }
    
    public static LogPipe AttachThreadId(this LogPipe pipe)
    {
        // Runs as an ordinary handler at its place in the list, so filters inserted at the front
        // still run before it.
        return AddHandler(pipe, entry => entry.AddThreadId());
    }
    
    public static LogPipe AttachSessionId(this LogPipe pipe, Guid sessionId)
    {
        return pipe.AttachSystemProperty(SystemLogEntryProperty.SessionId, sessionId);
    }

    public static LogPipe WithHistory(this LogPipe pipe, LogHistory history)
    {
        return pipe with
        {
            History = history
        };
    }

    public static LogPipe WithSpam(this LogPipe pipe, LogSpam spam)
    {
        return pipe with
        {
            Spam = spam
        };
    }

    public static LogPipe WithSpam(this LogPipe pipe, Func<LogSpam, LogSpam> getNew)
    {
        return pipe with
        {
            Spam = getNew(pipe.Spam)
        };
    }

    public static LogPipe AddSpam(this LogPipe pipe, LogEntry entry)
    {
        return pipe.WithSpam(spam => spam.AddLogEntryToSpam(entry));
    }

    public static LogPipe ClearSpam(this LogPipe pipe)
    {
        return pipe.WithSpam(LogSpam.Empty);
    }

    public static LogPipe WithDestination(this LogPipe pipe, ILogDestination destination)
    {
        return pipe with
        {
            Destination = destination
        };
    }
    
    public static LogPipe FilterOutDebugEntries(this LogPipe pipe)
    {
        return pipe.FilterOut(SystemLogEntryKind.Debug);
    }

    public static LogPipe FilterOut(this LogPipe pipe, SystemLogEntryKind kind)
    {
        return pipe.InsertFilter(entry => !entry.IsKindOf(kind));
    }
    
    public static LogPipe DisableSpamFiltering(this LogPipe pipe)
    {
        return pipe.WithOptions(DisableSpamFiltering);
    }
        
    public static LogPipe WithOptions(this LogPipe pipe, Func<LogOptions, LogOptions> getNew)
    {
        return pipe with
        {
            Options = getNew(pipe.Options)
        };
    }

    public static LogPipe WithOptions(this LogPipe pipe, LogOptions options)
    {
        return pipe with
        {
            Options = options
        };
    }

    public static LogOptions DisableSpamFiltering(this LogOptions options)
    {
        // A zero FlushSpamInterval is what both IsSpam and HandleLogPipeTick check to treat spam
        // filtering as off.
        return options with { FlushSpamInterval = TimeSpan.Zero };
    }
    
    public static int GetIndent(this ImmutableList<(string Name, object Value)> properties)
    {
        // Without an Indent property the indent is 0.
        return properties.TryGetSystemProperty(SystemLogEntryProperty.Indent, out int indent) ? indent : 0;
    }
    
    public static LogPipe FilterSpam(this LogPipe pipe)
    {
        return pipe.AddHandler((pipe, entry) =>
        {
            // A held entry produces no output, which ends this write after the spam is stored.
            if (entry.IsSpam(pipe))
            {
                return new LogPipeResult(pipe.AddSpam(entry), ImmutableList<LogEntry>.Empty);
            }

            // A non-spam entry first releases the held spam, placing it before the entry so the
            // output keeps its order.
            if (pipe.HasSpam)
            {
                var newLogPipe = pipe.ClearSpam();

                var outputEntries = new System.Collections.Generic.List<LogEntry>();
                // Spam is read from the old pipe because newLogPipe already has it cleared.
                outputEntries.AddRange(pipe.Spam.OutputEntries);
                outputEntries.Add(entry);
                var newEntries = ImmutableList.Create(outputEntries.ToArray());
                return new LogPipeResult(newLogPipe, newEntries);
            }

            return entry.ToDefaultLogPipeResult(pipe);
        });
    }
    
    public static LogPipe WriteSpam(this LogPipe pipe)
    {
        if (!pipe.HasSpam)
        {
            return pipe;
        }
        
        // The held entries are copied out before ClearSpam so they survive the reset.
        var oldEntries = pipe.Spam.OutputEntries.ToImmutableList();
        var newPipe = pipe.ClearSpam();

        if (!oldEntries.IsEmpty)
        {
            var options = newPipe.Options; 
            // With FlushSpamInterval cleared IsSpam lets every entry through, so the replayed
            // entries are written with their batch size instead of being held again.
            newPipe = newPipe.DisableSpamFiltering();
            foreach (var oldEntry in oldEntries)
            {
                // Each replayed entry goes through the full handler list again, with spam
                // filtering off so none is held back.
                newPipe = newPipe.WriteLogEntry(oldEntry);
            }

            // Restores the caller's options, which re-enables spam filtering for later writes.
            newPipe = newPipe.WithOptions(options);
            return newPipe;
        }

        return newPipe;
    }

    public static LogSpam WithEntries(this LogSpam spam, Func<ImmutableList<LogSpamEntry>, ImmutableList<LogSpamEntry>> getNew)
    {
        return spam with
        {
            Entries = getNew(spam.Entries)
        };
    }

    public static LogPipeResult ToDefaultLogPipeResult(this LogEntry entry, LogPipe newPipe)
    {
        return new LogPipeResult(newPipe, ImmutableList.Create(entry));
    }

    public static LogSpam AddLogEntryToSpam(this LogSpam spam, LogEntry entry)
    {
        // Entries sharing an Identifier are grouped in one LogSpamEntry, and a new identifier
        // starts a new group.
        if (spam.TryGetLogSpamEntry(entry.Identifier, out var spamEntry))
        {
            return spam.WithSpamEntry(spamEntry.AddLogEntry(entry));
        }

        return spam.WithSpamEntry(entry.ToLogSpamEntry());
    }

    public static LogSpamEntry AddLogEntry(this LogSpamEntry spam, LogEntry entry)
    {
        // A group may hold only one identifier, so a mismatched entry throws instead of being
        // added.
        if (entry.Identifier != spam.SpamEntryIdentifier)
        {
            throw new InvalidOperationException("Can't add entry with another identifier to a spam");
        }

        return spam with
        {
            LogEntries = spam.LogEntries.Add(entry)
        };
    }

    public static LogPipe WithErrorOnlyFilter(this LogPipe pipe)
    {
        return pipe.InsertFilter(entry => entry.IsError);
    }

    public static LogSpam WithSpamEntry(this LogSpam spam, LogSpamEntry newEntry)
    {
        // The group with the same identifier is replaced in place and keeps its position;
        // otherwise the new group is appended at the end.
        if (spam.TryGetLogSpamEntry(newEntry.SpamEntryIdentifier, out var oldEntry))
        {
            return spam with
            {
                Entries = spam.Entries.Replace(oldEntry, newEntry)
            };
        }

        return spam with
        {
            Entries = spam.Entries.Add(newEntry)
        };
    }

    public static LogSpamEntry ToLogSpamEntry(this LogEntry entry)
    {
        return new LogSpamEntry(ImmutableList.Create(entry), entry.Identifier);
    }

    public static bool IsSpam(this LogEntry entry, LogPipe pipe)
    {
        // With no history or with spam filtering off nothing counts as spam, and watch entries are
        // never held either.
        if (pipe.History.IsEmpty || pipe.Options.FlushSpamInterval == TimeSpan.Zero)
        {
            return false;
        }

        if (entry.IsWatch)
        {
            return false;
        }
            
        var lastEntry = pipe.History.GetLastEntry();
            
        if (lastEntry.Identifier == entry.Identifier && lastEntry.Title == entry.Title)
        {
            // exactly the same as the previous entry --> it's spam.
            return true;
        }

        if (pipe.Spam.ContainsIdenticalEntry(entry))
        {
            // same as one of the spam --> it's spam
            return true;
        }

        // The window is measured back from the last history entry's time, not from now: a 2 s
        // threshold with the last entry at time t covers entries since t minus 2 s.
        var duplicatedType = pipe.GetPreviousLogEntriesSince(pipe.History.LastEntryDateTimeUtc - pipe.Options.SpamThreshold).ContainsIdenticalEntry(entry);
        if (duplicatedType)
        {
            // same as one of the entries within the time threshold -> it's spam
            return true;
        }

        return false;
    }

    public static LogPipe AddToHistory(this LogPipe pipe)
    {
        return pipe.AddHandler((pipe, entry) =>
        {
            // HistorySize bounds the list, but the error count in LogHistory keeps growing as old
            // entries drop off.
            var newHistory = pipe.History.AddEntry(entry, pipe.Options.HistorySize);
            var newPipe = pipe.WithHistory(newHistory);
            var outputEntries = ImmutableList.Create(entry);
            return new LogPipeResult(newPipe, outputEntries);
        });
    }

    public static LogHistory AddEntry(this LogHistory history, LogEntry entry, int historySize)
    {
        return new LogHistory(entry.IsError ? history.ErrorCount + 1 : history.ErrorCount, history.Entries.AddEntryToHistory(entry, historySize));
    }

    public static ImmutableList<LogEntry> AddEntryToHistory(this ImmutableList<LogEntry> history, LogEntry entry, int historySize)
    {
        history = history.Add(entry);
        // Overflowing by one drops just the oldest entry. A larger overflow keeps only the newest
        // historySize entries, so 7 entries with size 5 keep the last 5.
        if (history.Count == historySize + 1)
        {
            history = history.RemoveAt(0);
        }
        else if (history.Count > historySize)
        {
            history = ImmutableList.Create(history.Skip(history.Count - historySize).ToArray());
        }
                
        return history;
    }

    public static LogPipe AddHandler(this LogPipe pipe, Func<LogEntry, LogEntry> handler)
    {
        // Wraps a one-to-one transform as a handler that leaves the pipe unchanged and always
        // outputs exactly one entry.
        return pipe.AddHandler((pipe, entry) => new LogPipeResult(pipe, ImmutableList.Create(handler(entry))));
    }

    public static LogPipe AddHandler(this LogPipe pipe, Func<LogPipe, LogEntry, LogPipeResult> handler)
    {
        return pipe with
        {
            Handlers = pipe.Handlers.Add(handler)
        };
    }
        
    public static LogPipe InsertHandler(this LogPipe pipe, Func<LogPipe, LogEntry, LogPipeResult> handler)
    {
        // Inserting at index 0 makes the most recently inserted handler run first, ahead of every
        // added one.
        return pipe with
        {
            Handlers = pipe.Handlers.Insert(0, handler)
        };
    }

    public static LogPipe InsertFilter(this LogPipe pipe, Func<LogEntry, bool> filter)
    {
        // Entries that fail the filter go to LogPipeResult.Terminate, and passing entries continue
        // unchanged.
        return pipe.InsertHandler((newPipe, entry) => !filter.Invoke(entry) ? LogPipeResult.Terminate(newPipe) : entry.ToDefaultLogPipeResult(newPipe));
    }
    
    public static LogEntry FormatExecutionTime(this LogEntry entry)
    {
        if (!entry.HasMeasuredExecutionTime)
        {
            return entry;
        }

        // Moves the time into the title, as in [250 ms] Title, and removes the ExecutionTime
        // property.
        return entry with { Title = $"[{entry.ExecutionTime.GetExecutionTimeString()}] {entry.Title}", Properties = entry.Properties.RemoveSystemProperty(SystemLogEntryProperty.ExecutionTime) };
    }

    public static LogEntry FormatBatchSize(this LogEntry entry)
    {
        // A batch size of 0 or 1 leaves the entry as it is, while 4 adds a [+4] prefix.
        if (entry.BatchSize <= 1)
        {
            return entry;
        }

        // Additional executions: +

        return entry with { Title = $"[+{entry.BatchSize}] {entry.Title}", Properties = entry.Properties.RemoveSystemProperty(SystemLogEntryProperty.BatchSize) };
    }
    
    public static string GetExecutionTimeString(this TimeSpan span)
    {
        // Bands: below 1 s the time is shown in milliseconds, below 3 s in seconds to one decimal,
        // below 15 min in whole seconds, and in minutes from there on, so 90 s stays in seconds
        // and 20 min is shown in minutes.
        if (span < TimeSpan.FromSeconds(1))
        {
            return $"{span.TotalMilliseconds.Rounded()} ms";
        }

        if (span < TimeSpan.FromSeconds(3))
        {
            return $"{span.TotalSeconds.Rounded(digits: 1)} s";
        }
            
        if (span < TimeSpan.FromMinutes(15))
        {
            return $"{span.TotalSeconds.Rounded()} s";
        }
        
        return $"{span.TotalMinutes.Rounded()} min";
    }
    
    public static int GetIndent(this LogPipe pipe)
    {
        // A thread indent wins over an attached one, and with neither the indent is 0.
        if (pipe.ThreadProperties.TryGetSystemProperty(SystemLogEntryProperty.Indent, out int indent))
        {
            return indent;
        }
        
        return pipe.AttachedProperties.GetIndent();
    }
}
