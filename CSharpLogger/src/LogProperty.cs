/*
 * Sets a named property on the logger pipe's thread properties for the life of a using block. On
 * disposal it puts back the value seen at construction, or removes the name if none was seen.
 */
using System;
using System.Runtime.CompilerServices;
using CSharpLogger.Common;

namespace CSharpLogger
{
  public class LogProperty : IDisposable
  {
    public string Name { get; }
    public object Value { get; }
    public Logger Logger { get; }

    public LogProperty(string name, object value)
      : this(name, value, CSharpLogger.Logger.Instance)
    {
    }

    public LogProperty(SystemLogEntryProperty property, object value)
      : this(property.GetName(), value, CSharpLogger.Logger.Instance)
    {
    }

    public LogProperty(SystemLogEntryProperty property, object value, Logger logger)
      : this(property.GetName(), value, logger)
    {
    }

    public LogProperty(string name, object value, Logger logger)
    {
      Name = name;
      Value = value;
      Logger = logger;

      // The earlier value is read before AttachThreadProperty overwrites it; nested instances with
      // the same name must be disposed in reverse order, since each restores only what it saw.
      if (Logger.Pipe.TryGetThreadPropertyValue<object>(name, out var previousValue))
      {
        this.PreviousValue = previousValue;
      }

      Logger.Pipe.AttachThreadProperty(name, value);
    }

    public object? PreviousValue { get; private set; } = null;

    public void Dispose()
    {
      // A previous value of null counts as no previous value, so disposal then removes the name.
      if (this.PreviousValue != null)
      {
        Logger.Pipe.AttachThreadProperty(this.Name, this.PreviousValue);
      }
      else
      {
        Logger.Pipe.RemoveThreadProperty(this.Name);
      }
    }
  }
}
