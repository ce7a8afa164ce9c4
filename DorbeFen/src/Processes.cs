/*
 * Counts processes by name, finds this process's executable, and starts programs or addresses,
 * disposing every Process object it gets.
 */
using System.Diagnostics;

namespace DorbeFen;

public static class Processes
{
    public static int CountRunningProcesses(string processName)
    {
        Process[] processes = Process.GetProcessesByName(processName);
        // Disposing frees each process handle but leaves the array intact, so its length still
        // gives the count.
        foreach (Process process in processes) process.Dispose();
        return processes.Length;
    }

    public static string GetCurrentProcessFile()
    {
        using Process process = Process.GetCurrentProcess();
        return process.MainModule.FileName;
    }

    public static void StartHiddenProcess(string fileName, string arguments)
    {
        // CreateNoWindow only takes effect when UseShellExecute is false; Start may return null,
        // hence the conditional dispose.
        Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        })?.Dispose();
    }

    /// <summary>
    /// Opens the address in the default browser.
    /// </summary>
    public static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
