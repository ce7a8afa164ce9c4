/*
 * Points Logger.Instance at another destination for a using block, and on disposal restores the
 * destination it had at construction.
 */
using System;

namespace CSharpLogger
{
  public class TemporaryLogDestination : IDisposable
  {
    public ILogDestination PreviousDestination { get; }

    public TemporaryLogDestination(ILogDestination destination)
    {
      PreviousDestination = Logger.Instance.Destination;
      Logger.Instance = Logger.Instance.WithDestination(destination);
    }

    public void Dispose()
    {
      Logger.Instance = Logger.Instance.WithDestination(PreviousDestination);
    }
  }
}
