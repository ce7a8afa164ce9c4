/*
 * Sets the thread's Scope property for a using block and, on disposal, restores the scope found at
 * construction or removes Scope when there was none.
 */
using System;
using System.Runtime.CompilerServices;

namespace CSharpLogger
{
  public class LogScope : IDisposable
  {
    public string? PreviousScope { get; }

    public string Name { get; }

    public Logger Logger { get; }

    public LogScope(string name, Logger logger)
    {
      Name = name;
      Logger = logger;
      // The earlier scope is read before AttachThreadScope replaces it, so nested scopes unwind
      // back to their outer scope.
      PreviousScope = logger.Pipe.TryGetSystemThreadPropertyValue<string>(SystemLogEntryProperty.Scope, out var result) ? result : null;
      logger.Pipe.AttachThreadScope(name);
    }

    public LogScope(string name)
      : this(name, Logger.Instance)
    {
    }

    public void Dispose()
    {
      if (this.PreviousScope != null)
      {
        Logger.Pipe.AttachThreadScope(this.PreviousScope);
      }
      else
      {
        Logger.Pipe.RemoveSystemThreadProperty(SystemLogEntryProperty.Scope);
      }
    }
  }
}
