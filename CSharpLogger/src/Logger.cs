/*
 * Logger holds a replaceable LogPipe and exposes its options, destination and error state.
 * Instance is a settable, process-wide logger that the parameterless helpers write to.
 */
namespace CSharpLogger
{
  public class Logger
  {
    public LogPipe Pipe { get; set; }

    public LogOptions Options { get => Pipe.Options; }

    /// <summary>
    /// Destination could be a pipe. (Pipe is a sequence of destinations)
    /// </summary>
    public ILogDestination Destination { get => Pipe.Destination; }

    public bool IsNullLogger { get => Destination is NullDestination; }

    /// <summary>
    /// LoggerFunctions locks on this object while it replaces Pipe.
    /// </summary>
    public object LockObject = new object();

    public bool HasErrors => Pipe.HasErrors;

    public LogBuffer GetLogBuffer()
    {
      return Objects.VerifyType<LogBuffer>(Destination);
    }

    /// <summary>
    /// Instance starts as a fresh default logger and can be swapped at any time.
    /// </summary>
    private static Logger instance = DefaultLogger;
    public static Logger Instance { get => instance; set => instance = value; }
    /// <summary>
    /// Each read builds a new Logger over LogPipe.Default, so DefaultLogger and BufferLogger return
    /// a separate object on every call.
    /// </summary>
    public static Logger DefaultLogger { get => new Logger(LogPipe.Default); }

    public static Logger BufferLogger { get => DefaultLogger.WithDestination(LogBuffer.Empty); }
    public static Logger NullLogger = DefaultLogger.WithDestination(NullDestination.Instance);

    public Logger(LogPipe pipe)
    {
      Pipe = pipe;
    }

    public Logger VerifyHasNoErrors()
    {
      Pipe.History.VerifyHasNoErrors();
      return this;
    }
  }
}
