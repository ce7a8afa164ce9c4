/*
 * Exposes Logger.NullLogger, whose destination is NullDestination, as NullLogger.Instance.
 */
namespace CSharpLogger
{
  public class NullLogger
  {
    public static Logger Instance = Logger.NullLogger;
  }
}
