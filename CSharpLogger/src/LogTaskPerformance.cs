/*
 * Times a task from construction and logs it on disposal only if the elapsed time exceeds
 * LogThreshold, adding TaskResult when it has text. A delayed continuation can also log
 * "TaskName..." while the task is still running. An over-threshold task that ends on an STA thread
 * is logged as a warning with a stack trace.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CSharpLogger.Common;

namespace CSharpLogger
{
  public class LogTaskPerformance : IDisposable
  {
    public string TaskName { get; }
    public TimeSpan LogThreshold { get; }

    public string? TaskResult { get; set; } = null;

    public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();

    /// <summary>
    /// A null CallerMemberName throws here, and the threshold comes from the shared logger's
    /// options.
    /// </summary>
    public LogTaskPerformance([CallerMemberName] string? taskName = null)
      : this(taskName ?? throw new InvalidOperationException("taskName can't be null"), Logger.Instance.Options.DefaultLogTaskExecutionTimeThreshold)
    {
    }

    public LogTaskPerformance(TimeSpan logThreshold, [CallerMemberName] string? taskName = null)
      : this(taskName, logThreshold)
    {
    }

    public LogTaskPerformance(string taskName, TimeSpan logThreshold)
    {
      TaskName = taskName;
      LogThreshold = logThreshold;

      // TimeSpan.MaxValue switches off the still-running notice.
      if (Logger.Instance.Options.LogRunningOperationThreshold != TimeSpan.MaxValue)
      {
        Task.Delay(Logger.Instance.Options.LogRunningOperationThreshold)
          .ContinueWith(_ =>
          {
            // The continuation runs on another thread after the delay, and nothing is logged if
            // Dispose has already set IsDisposed.
            if (!IsDisposed)
            {
              (TaskName + "...").Log();
            }
          });
      }
    }

    public bool IsDisposed { get; private set; } = false;

    public void ReportProgress(string message)
    {
      (TaskName + ": " + message).Log();
    }

    public void Dispose()
    {
      IsDisposed = true;
      var executionTime = Stopwatch.Elapsed;

      // With a 500 ms threshold, a task taking 300 ms or exactly 500 ms logs nothing, while one
      // taking 501 ms is logged.
      if (executionTime <= LogThreshold)
      {
        return;
      }

      var message = TaskName;

      if (!TaskResult.IsNullOrWhiteSpace())
      {
        message = message + ": " + TaskResult;
      }

      var logEntry = message.ToLogEntry().AddExecutionTime(executionTime);

      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
      {
        logEntry = logEntry.WithKindOf(SystemLogEntryKind.Warning).AddStackTrace();
      }
      logEntry.Log();
    }
  }
}
