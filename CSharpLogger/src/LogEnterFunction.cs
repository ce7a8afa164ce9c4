/*
 * Writes an EnterMethod entry when built and a LeaveMethod entry with the Stopwatch's elapsed time
 * when disposed, so a using block brackets a method call in the log.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CSharpLogger
{
  public class LogEnterFunction : IDisposable
  {
    public string FunctionName { get; }
    public Stopwatch Stopwatch { get; }
    public Logger Logger { get; }

    /// <summary>
    /// CallerMemberName supplies the calling method's name, a null becomes an empty string, and the
    /// shared Logger.Instance receives both entries.
    /// </summary>
    public LogEnterFunction([CallerMemberName] string functionName = null)
      : this(functionName ?? string.Empty, CSharpLogger.Logger.Instance)
    {
    }

    public LogEnterFunction(string functionName, Logger logger)
    {
      this.FunctionName = functionName;
      Logger = logger;
      this.Stopwatch = Stopwatch.StartNew();
      new LogEntry(functionName, SystemLogEntryKind.EnterMethod).Log(logger);
    }

    public void Dispose()
    {
      // The same Stopwatch has run since construction, so ExecutionTime covers the whole block.
      new LogEntry(this.FunctionName, SystemLogEntryKind.LeaveMethod).AddExecutionTime(Stopwatch).Log(this.Logger);
    }
  }
}
