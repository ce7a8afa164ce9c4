using System.IO.Pipes;
using System.Text;

namespace DorbeFen;

public static class NamedPipes
{
    /// <summary>
    /// "CalsaLia." followed by the first 16 hex digits (lower case) of the SHA-256 of the UTF-8
    /// directory path, lower-cased and without a trailing separator, so an agent can compute the
    /// same name.
    /// </summary>
    public static string GetPipeNameFromDirectory(string directory)
    {
        byte[] path = Encoding.UTF8.GetBytes(directory.TrimEnd('\\', '/').ToLowerInvariant());
        return "CalsaLia." + path.ToSha256Hex().Substring(0, 16);
    }

    /// <summary>
    /// A single-instance server: while another process holds the name, it waits and tries again.
    /// </summary>
    public static Task<NamedPipeServerStream> CreatePipeServerAsync(string pipeName, PipeDirection direction, CancellationToken cancellationToken) =>
        CreatePipeServerAsync(pipeName, direction, 1, cancellationToken);

    public static async Task<NamedPipeServerStream> CreatePipeServerAsync(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (IOException)
            {
                // The name is taken by as many instances as it allows.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Writes the text and a "\n" as UTF-8, then flushes.
    /// </summary>
    public static async Task WriteLine(this Stream stream, string line, CancellationToken cancellationToken)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
