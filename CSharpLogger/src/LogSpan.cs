using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CSharpLogger.Common;

namespace CSharpLogger
{
  /// <summary>
  /// LogSpan is designed for use with LogScope.
  /// By using both LogScope and LogSpan, we can track entries that belong to a specific user request or transaction in a structured way.
  /// Both contribute to making log entries context-aware, which is crucial for debugging and monitoring applications effectively.
  ///
  /// While LogScope can be considered a static span, LogSpan is a method that appears as a dynamic span with an indent for a method, allowing logging to depict parent-child relationships in the method call stack.
  /// </summary>
  public class LogSpan : IDisposable
  {
    public string Title { get; }
    public LogProperty SpanIdProperty { get; }

    public Stopwatch Stopwatch { get; }
    public Guid SpanId { get; }

    public LogSpan(string title)
    {
      // Started before the enter entry is logged, so the time spent logging it is part of the
      // span's time.
      Stopwatch = Stopwatch.StartNew();
      Title = title;
      SpanId = Guid.NewGuid();
      // Attached before the EnterSpan entry, so that entry already carries the SpanId.
      SpanIdProperty = new LogProperty(SystemLogEntryProperty.SpanId, SpanId);
      Title.LogWithKindOf(SystemLogEntryKind.EnterSpan);
    }

    public void Dispose()
    {
      (
        $"Span {Title.Quoted()} completed in " +
        $"{Numbers.Rounded(Stopwatch.Elapsed.TotalMilliseconds, 0):N0} ms"
        ).ToLogEntry().WithKindOf(SystemLogEntryKind.LeaveSpan).WithExecutionTime(Stopwatch.Elapsed).Log();
      // Detached after the LeaveSpan entry, so that entry still carries the SpanId.
      SpanIdProperty.Dispose();
    }
  }
}
