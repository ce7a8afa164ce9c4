/*
 * Raises the thread log indent by one until disposal, through a LogProperty that then restores the
 * earlier indent or removes it.
 */
using System;

namespace CSharpLogger
{
  public class IncrementThreadLogIndent : IDisposable
  {
    public IncrementThreadLogIndent()
      : this(Logger.Instance)
    {
    }

    public LogProperty IndentProperty { get; }

    public IncrementThreadLogIndent(Logger logger)
    {
      this.IndentProperty = new LogProperty(SystemLogEntryProperty.Indent, logger.Pipe.GetIndent() + 1, logger);
    }

    public void Dispose()
    {
      this.IndentProperty.Dispose();
    }
  }
}
