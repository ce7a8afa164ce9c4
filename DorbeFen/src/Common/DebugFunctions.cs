/*
 * Provides a string extension that returns its message unchanged.
 */
namespace DorbeFen.Common;

public static class DebugFunctions
{
    public static string WriteToDebugOutput(this string message) => message;
}
