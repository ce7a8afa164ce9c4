/*
 * Tests the logger, where entries pass from a Logger through its pipe to one or more destinations
 * such as a LogBuffer. On the way the pipe adds the thread id, scope and properties, groups
 * repeated titles, keeps a bounded history and counts errors. Each logger is built from
 * DefaultLogger with a fresh LogBuffer, so a test reads only its own entries. Scopes, indents and
 * thread properties are undone when their disposables end. Tests that assign the static
 * Logger.Instance run in one collection with parallelization off, so they cannot replace the
 * instance while another test uses it.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using CSharpLogger;
using Xunit;

namespace DorbeFen.Tests.Logger;

public class LoggerTests
{
    /// <summary>
    /// GetLogBuffer returns the buffer set just before, so the returned pair holds the buffer this
    /// logger writes to.
    /// </summary>
    private static (CSharpLogger.Logger Logger, LogBuffer Buffer) NewLogger()
    {
        var logger = CSharpLogger.Logger.DefaultLogger.WithDestination(LogBuffer.Empty);
        return (logger, logger.GetLogBuffer());
    }

    private static string[] Titles(LogBuffer buffer) => buffer.Entries.Select(entry => entry.Title).ToArray();

    [Fact]
    public void An_entry_reaches_the_destination_with_its_thread_and_debug_entries_do_not()
    {
        var (logger, buffer) = NewLogger();

        logger.Log("hello", ("User", "ann"));
        "hidden".ToDebugLogEntry().Log(logger);

        var entry = Assert.Single(buffer.Entries);
        Assert.Equal("hello", entry.Title);
        Assert.Equal(Environment.CurrentManagedThreadId, entry.ThreadId);
        Assert.Contains(("User", (object) "ann"), entry.Properties);
    }

    [Fact]
    public void Repeated_entries_are_grouped_and_released_by_the_next_entry_or_the_timer()
    {
        var (logger, buffer) = NewLogger();

        foreach (var title in new[] { "A", "A", "A", "B" })
        {
            logger.Log(title);
        }

        // The first "A" passes at once. The next two are held as repeats and released as one "[+2]
        // A" when the differing "B" arrives, ahead of it.
        Assert.Equal(["A", "[+2] A", "B"], Titles(buffer));

        var (timed, timedBuffer) = NewLogger();
        timed.Log("A");
        timed.Log("A");
        timed.Log("A");
        // A tick of 99 leaves the held repeats in place, while a tick of 100 releases them as
        // "[+2] A" and clears HasSpam.
        timed.WithPipe(pipe => pipe.HandleLogPipeTick(99));
        Assert.Equal(["A"], Titles(timedBuffer));

        timed.WithPipe(pipe => pipe.HandleLogPipeTick(100));
        Assert.Equal(["A", "[+2] A"], Titles(timedBuffer));
        Assert.False(timed.Pipe.HasSpam);
    }

    [Fact]
    public void History_counts_errors_and_keeps_the_newest_entries()
    {
        var (logger, buffer) = NewLogger();
        Assert.False(logger.HasErrors);

        var exception = new InvalidOperationException("A", new Exception("B"));
        logger.LogError("Failed", exception);

        var entry = Assert.Single(buffer.Entries);
        // The title joins the message with the chain of exception messages, giving "Failed: A: B".
        // The exception itself is kept as a property.
        Assert.Equal("Failed: A: B", entry.Title);
        Assert.True(entry.IsError);
        Assert.Contains(("Exception", (object) exception), entry.Properties);
        Assert.True(logger.HasErrors);
        Assert.Throws<InvalidOperationException>(() => logger.VerifyHasNoErrors());

        var (small, _) = NewLogger();
        // With HistorySize 3, the history keeps only the newest three of the ten entries.
        small.WithOptions(options => options with { HistorySize = 3 });
        for (var i = 0; i < 10; i++)
        {
            small.Log("entry " + i);
        }

        Assert.Equal(["entry 7", "entry 8", "entry 9"], small.Pipe.History.Entries.Select(item => item.Title));
    }

    [Fact]
    public void Scopes_properties_and_indents_nest_and_are_restored()
    {
        var (logger, buffer) = NewLogger();

        using (new LogScope("outer", logger))
        {
            using (new LogScope("inner", logger))
            using (new IncrementThreadLogIndent(logger))
            {
                using (new IncrementThreadLogIndent(logger))
                {
                    // Indents nest to 2, return to 1 when the inner increment ends, and are 0 once
                    // all are disposed.
                    Assert.Equal(2, logger.Pipe.GetIndent());
                }

                Assert.Equal(1, logger.Pipe.GetIndent());
                logger.Log("in inner");
            }

            logger.Log("in outer");
        }

        logger.Log("outside");

        Assert.Equal(0, logger.Pipe.GetIndent());
        // Each entry records its innermost scope. Outside any scope there is no Scope property,
        // and FirstOrDefault's default tuple gives a null Value.
        Assert.Equal(["inner", "outer", null], buffer.Entries.Select(entry => entry.Properties.FirstOrDefault(property => property.Name == "Scope").Value));
    }

    [Fact]
    public void Entry_properties_win_over_thread_properties_which_win_over_pipe_properties()
    {
        var (logger, buffer) = NewLogger();
        // Names given with the entry win over thread properties, which win over pipe properties.
        logger.WithPipe(pipe => pipe.AttachProperty("Who", "pipe").AttachProperty("Where", "pipe"));

        using (new LogProperty("Who", "thread", logger))
        using (new LogProperty("Where", "thread", logger))
        {
            logger.Log("entry", ("Who", "entry"));
        }

        var entry = Assert.Single(buffer.Entries);
        Assert.Contains(("Who", (object) "entry"), entry.Properties);
        Assert.Contains(("Where", (object) "thread"), entry.Properties);
    }

    [Fact]
    public void A_thread_property_over_a_pipe_property_of_the_same_name_is_removed_on_dispose()
    {
        var (logger, _) = NewLogger();
        logger.WithPipe(pipe => pipe.AttachProperty("User", "pipe"));

        using (new LogProperty("User", "thread", logger))
        {
        }

        // After disposal the thread property is gone rather than replaced by the pipe's value of
        // the same name.
        Assert.DoesNotContain(logger.Pipe.ThreadProperties, property => property.name == "User");
    }

    [Fact]
    public void Disabled_spam_filtering_lets_repeats_through()
    {
        var (logger, buffer) = NewLogger();
        logger.WithPipe(pipe => pipe.DisableSpamFiltering());

        logger.Log("A");
        logger.Log("A");

        Assert.Equal(["A", "A"], Titles(buffer));
    }

    [Fact]
    public void Formatting_the_execution_time_keeps_the_entry_time()
    {
        var (logger, buffer) = NewLogger();
        var time = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // AddExecutionTime prefixes "[250 ms]" to the title but keeps the entry's own time.
        new LogEntry("t", null, time).AddExecutionTime(TimeSpan.FromMilliseconds(250)).Log(logger);

        var entry = Assert.Single(buffer.Entries);
        Assert.Equal("[250 ms] t", entry.Title);
        Assert.Equal(time, entry.DateTimeUtc);
    }

    [Fact]
    public void Titles_with_an_unmatched_quote_are_not_grouped_by_their_tail()
    {
        var (logger, buffer) = NewLogger();

        // An unmatched quote is not treated as a quoted value, so these titles keep distinct
        // identifiers and neither is held as a repeat.
        logger.Log("Opened \"x");
        logger.Log("Closed \"x");

        Assert.Equal(["Opened \"x", "Closed \"x"], Titles(buffer));
    }

    [Fact]
    public void Entries_with_different_quoted_values_share_an_identifier()
    {
        // Quoted parts are left out of the identifier, so two titles that differ only inside
        // quotes count as repeats. The entry kind is part of the identifier.
        Assert.Equal(new LogEntry("Open \"a.cs\" now").Identifier, new LogEntry("Open \"b.cs\" now").Identifier);
        Assert.NotEqual(new LogEntry("F", SystemLogEntryKind.EnterMethod).Identifier, new LogEntry("F", SystemLogEntryKind.LeaveMethod).Identifier);
    }

    [Fact]
    public void The_text_form_quotes_and_escapes_string_values_and_writes_null_ones()
    {
        var entry = new LogEntry("Title", [("A", 1), ("B", "x \"y\"")], new DateTime(2024, 1, 2, 3, 4, 5));

        // The text form is the time with seven fractional digits, the title, a period, then
        // comma-separated Name=value pairs. Strings are quoted with inner quotes escaped, and a
        // null is written as null.
        Assert.Equal("2024-01-02 03:04:05.0000000: Title. A=1, B=\"x \\\"y\\\"\"", entry.ToLogEntryText());
        Assert.Equal("2024-01-02 03:04:05.0000000: Watch. Value=null", new LogEntry("Watch", [("Value", null)], new DateTime(2024, 1, 2, 3, 4, 5)).ToLogEntryText());
    }

    [Fact]
    public void A_destination_set_while_another_thread_logs_is_kept()
    {
        var (logger, _) = NewLogger();
        // A background thread logs a thousand entries while this thread keeps swapping
        // destinations. Under LockObject, the destination read back must be the one just set, so
        // concurrent logging never replaces a destination set on another thread.
        var writer = new Thread(() => { for (var i = 0; i < 1_000; i++) logger.Log("entry " + i); }) { IsBackground = true };
        writer.Start();

        while (writer.IsAlive)
        {
            var destination = LogBuffer.Empty;
            logger.WithDestination(destination);
            lock (logger.LockObject)
            {
                Assert.Same(destination, logger.Destination);
            }
        }
    }

    [Fact]
    public void An_added_destination_receives_entries_beside_the_first()
    {
        var (logger, first) = NewLogger();
        var second = LogBuffer.Empty;

        logger.AddDestination(second).Log("both");

        Assert.Equal(["both"], Titles(first));
        Assert.Equal(["both"], Titles(second));
        // Entries reach only the two buffers and nothing reaches BufferLogger's buffer.
        Assert.Empty(CSharpLogger.Logger.BufferLogger.GetLogBuffer().Entries);
    }
}

[CollectionDefinition(nameof(LoggerInstance), DisableParallelization = true)]
public class LoggerInstance
{
}

/// <summary>
/// These go through Logger.Instance, which the logger's own types use.
/// </summary>
[Collection(nameof(LoggerInstance))]
public class LoggerInstanceTests
{
    /// <summary>
    /// Replaces the shared Instance with a new logger on a fresh buffer, so each test reads only
    /// its own entries.
    /// </summary>
    private static LogBuffer UseNewInstance(Func<LogOptions, LogOptions> options)
    {
        var buffer = LogBuffer.Empty;
        CSharpLogger.Logger.Instance = CSharpLogger.Logger.DefaultLogger.WithDestination(buffer).WithOptions(options);
        return buffer;
    }

    [Fact]
    public void Slow_tasks_are_logged_with_their_time_and_result()
    {
        // A running-operation threshold of MaxValue keeps progress entries out. "Slow" has a zero
        // threshold and is logged with its result appended, "Fast" never reaches its MaxValue
        // threshold, and Measure uses the zero default.
        var buffer = UseNewInstance(options => options with { LogRunningOperationThreshold = TimeSpan.MaxValue, DefaultLogTaskExecutionTimeThreshold = TimeSpan.Zero });

        using (new LogTaskPerformance("Slow", TimeSpan.Zero) { TaskResult = "done" })
        {
            Thread.Sleep(5);
        }

        using (new LogTaskPerformance("Fast", TimeSpan.MaxValue))
        {
        }

        using (PerformanceLogFunctions.Measure("Measured"))
        {
            Thread.Sleep(5);
        }

        Assert.Collection(buffer.Entries,
                          entry => Assert.Matches(@"^\[\d+ ms\] Slow: done$", entry.Title),
                          entry => Assert.Matches(@"^\[\d+ ms\] Measured$", entry.Title));
    }

    [Fact]
    public void Nested_spans_keep_their_span_id_on_leave()
    {
        // Spam filtering is off so that no span entry is held back as a repeat, and both leave
        // entries are present to check.
        var buffer = UseNewInstance(options => options.DisableSpamFiltering());

        using (new LogSpan("outer"))
        using (new LogSpan("inner"))
        {
        }

        var leaves = buffer.Entries.Where(entry => entry.IsKindOf(SystemLogEntryKind.LeaveSpan)).ToList();
        Assert.Equal(2, leaves.Count);
        Assert.All(leaves, leave => Assert.Contains(leave.Properties, property => property.Name == "SpanId"));
    }

    [Fact]
    public void A_temporary_destination_is_used_until_disposed()
    {
        UseNewInstance(options => options);
        // The temporary destination replaces the instance's destination only inside the using
        // block, after which the very same previous destination is back.
        var previous = CSharpLogger.Logger.Instance.Destination;
        var temporary = LogBuffer.Empty;

        using (new TemporaryLogDestination(temporary))
        {
            "temporary".Log();
        }

        Assert.Equal(["temporary"], temporary.Entries.Select(entry => entry.Title));
        Assert.Same(previous, CSharpLogger.Logger.Instance.Destination);
    }
}
