/*
 * Extension methods that turn strings, exceptions and watch values into LogEntry values and write
 * them to a Logger or to Logger.Instance. Every write and every pipe change goes through a lock on
 * the logger's LockObject, where the current LogPipe is swapped for the pipe returned by
 * WriteLogEntry or by a mapping function. A static timer created on first use of these helpers
 * sends a growing tick count to Logger.Instance's pipe.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CSharpLogger.Common;
using System.Timers;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace CSharpLogger
{
  public static class LoggerFunctions
  {
    public static void Log(this LogEntry entry, Logger logger)
    {
      // WriteLogEntry returns the pipe that replaces the current one; the lock keeps two threads
      // from starting from the same pipe and losing one entry.
      lock (logger.LockObject)
      {
        logger.Pipe = logger.Pipe.WriteLogEntry(entry);
      }
    }

    public static void Log(this string message)
    {
      message.ToLogEntry().Log();
    }

    public static void Log(this Logger logger, string message)
    {
      message.ToLogEntry().Log(logger);
    }

    public static void Log(this Logger logger, string message, params (string Name, object Value)[] properties)
    {
      message.ToLogEntry(properties).Log(logger);
    }

    public static void LogWithExecutionTime(this string message, Stopwatch clock)
    {
      message.ToLogEntry().AddExecutionTime(clock).Log();
    }

    public static void LogWithKindOf(this string message, SystemLogEntryKind kind)
    {
      message.ToLogEntry().WithKindOf(kind).Log();
    }

    /// <summary>
    /// Debug and Information messages are written as plain entries with no Kind property.
    /// </summary>
    public static void LogDebug(this Logger logger, string message)
    {
      logger.Log(message);
    }

    public static void LogInformation(this Logger logger, string message)
    {
      logger.Log(message);
    }

    public static void LogWarning(this Logger logger, string message)
    {
      message.ToLogEntry(SystemLogEntryKind.Warning).Log(logger);
    }

    public static void LogWarning(this string message)
    {
      Logger.Instance.LogWarning(message);
    }

    public static void LogError(this Logger logger, string errorMessage)
    {
      errorMessage.ToErrorEntry().Log(logger);
    }

    public static void LogError(this string errorMessage)
    {
      errorMessage.ToErrorEntry().Log(Logger.Instance);
    }

    public static void LogError(this Logger logger, LogEntry entry)
    {
      entry.WithKindOf(SystemLogEntryKind.Error).Log(logger);
    }

    public static void LogError(this Logger logger, Exception exception, string message)
    {
      // This resolves to the message-and-exception overload below, with an empty property list.
      logger.LogError(message, exception);
    }

    public static void LogError(this Logger logger, string message, params (string Name, object Value)[] properties)
    {
      message.ToLogEntry(properties).WithKindOf(SystemLogEntryKind.Error).Log(logger);
    }

    public static void LogError(this string message, Exception exception)
    {
      Logger.Instance.LogError(message, exception);
    }

    public static void LogError(this string message, Logger logger)
    {
      logger.LogError(message);
    }

    public static void Log(this LogEntry entry)
    {
      entry.Log(Logger.Instance);
    }

    public static void LogWatch(this string title, object value)
    {
      title.ToWatchEntry(value).Log();
    }

    public static void LogWatch(this string title, object value, Logger logger)
    {
      title.ToWatchEntry(value).Log(logger);
    }

    public static void LogWatch(this Logger logger, string name, object value)
    {
      name.LogWatch(value, logger);
    }

    /// <summary>
    /// CallerMemberName fills callMember, so a call from Load writes "Load: message".
    /// </summary>
    public static void LogWithCallMemberPrefix(this string message, [CallerMemberName] string? callMember = null)
    {
      (callMember + ": " + message).Log();
    }

    /// <summary>
    /// Returns the value unchanged so the watch can sit inside an expression.
    /// </summary>
    public static T LogWatch<T>(this T value, string title)
    {
      title.ToWatchEntry(value).Log();
      return value;
    }

    public static void LogException(this Logger logger, Exception exception)
    {
      // The entry's properties come from ToNameValueProperties, and LogError then adds the Error
      // kind.
      logger.LogError(new LogEntry(exception.GetExceptionFullMessage(), exception.ToNameValueProperties("Exception")));
    }

    public static string GetExceptionFullMessage(this Exception exception)
    {
      var message = exception.Message;
      if (exception.InnerException != null)
      {
        // The method recurses down the InnerException chain, so outer "Load failed" with inner
        // "File missing" gives "Load failed: File missing".
        message = message + ": " + exception.InnerException.GetExceptionFullMessage();
      }
      return message;
    }

    public static void LogError(this Logger logger, string message, Exception exception, params (string Name, object Value)[] properties)
    {
      (message.AppendWithColon(exception.GetExceptionFullMessage()))
        .ToLogEntry(properties).WithKindOf(SystemLogEntryKind.Error).AddSystemProperty(SystemLogEntryProperty.Exception, exception)
        .Log(logger);
    }

    public static Logger WithDestination(this Logger logger, ILogDestination @new)
    {
      // Changes the given logger and returns that same object, not a copy, under the same lock as
      // Log and WithPipe.
      return logger.WithPipe(pipe => pipe.WithDestination(@new));
    }

    public static Logger AddDestination(this Logger logger, ILogDestination destination)
    {
      // The current destination and the new one are wrapped together in a MultiLogDestination, so
      // repeated calls nest multi-destinations inside each other.
      return logger.WithDestinations(logger.Destination, destination);
    }

    public static Logger AttachNewSessionId(this Logger logger)
    {
      return logger.WithPipe(pipe => pipe.AttachSessionId(Guid.NewGuid()));
    }

    public static Logger WithPipe(this Logger logger, Func<LogPipe, LogPipe> getNew)
    {
      lock (logger.LockObject)
      {
        // The pipe is replaced in the logger object itself, and the same logger is returned.
        logger.Pipe = getNew(logger.Pipe);
      }

      return logger;
    }

    public static Logger WithDestinations(this Logger logger, params ILogDestination[] destinations)
    {
      return logger.WithDestination(new MultiLogDestination(destinations.ToImmutableList()));
    }

    public static void LogTime(this string taskName, Stopwatch clock)
    {
      // The seconds value is passed through Numbers.Rounded with one digit and written as a
      // prefix, as in "[2.5 sec] Import".
      Logger.Instance.LogInformation($"[{Numbers.Rounded(clock.Elapsed.TotalSeconds, 1)} sec] {taskName}");
    }

    public static string WithLogPrefix(this string message, object prefix)
    {
      return $"[{prefix}] {message}";
    }

    public static string WithThreadIdPrefix(this string message)
    {
      // On managed thread 7 this gives "[threadId=7] message".
      return message.WithLogPrefix("threadId=" + Environment.CurrentManagedThreadId);
    }

    public static Logger Log(this string message, Logger logger)
    {
      // Returns the logger so further calls can be chained.
      logger.LogInformation(message);
      return logger;
    }

    public static Logger LogWarning(this string message, Logger logger)
    {
      logger.LogWarning(message);
      return logger;
    }

    public static Logger WithOptions(this Logger logger, Func<LogOptions, LogOptions> getNew)
    {
      return logger.WithPipe(pipe => pipe.WithOptions(getNew));
    }

    public static System.Timers.Timer TickTimer;
    public static int TimerTicks; // Counting of ticks - each tick is by default 100 msec

    /// <summary>
    /// Runs once, on first use of LoggerFunctions, and starts a timer with LogPipe.TickIntervalMs
    /// as its interval.
    /// </summary>
    static LoggerFunctions()
    {
      TickTimer = new System.Timers.Timer(LogPipe.TickIntervalMs);
      TickTimer.Elapsed += (s, e) =>
      {
        TimerTicks++;
        // Each tick hands the running count to HandleLogPipeTick on whatever logger Instance holds
        // at that moment, under that logger's lock.
        Logger.Instance.WithPipe(pipe => { return pipe.HandleLogPipeTick(TimerTicks); });
      };
      TickTimer.Start();
    }
  }
}
