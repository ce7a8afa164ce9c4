namespace CSharpLogger;

public static class PerformanceLogFunctions
{
    /// <summary>
    /// Times the work until Dispose and logs it when it takes longer than the logger's default
    /// task threshold.
    /// </summary>
    public static LogTaskPerformance Measure(string name) => new(name);
}
