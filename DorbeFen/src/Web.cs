/*
 * Downloads text or bytes over one shared HttpClient and hashes bytes with SHA-256; a failed
 * status surfaces as an exception, never as a returned body.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DorbeFen;

public static class Web
{
    private static readonly HttpClient Client = new();

    public static async Task<string> DownloadStringAsync(this string url, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // EnsureSuccessStatusCode throws HttpRequestException for any status outside 2xx before
        // the body is read.
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    public static async Task<byte[]> DownloadBytesAsync(this string url, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false);
        return await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The SHA-256 of the bytes as lower-case hex.
    /// </summary>
    public static string ToSha256Hex(this byte[] bytes)
    {
        using SHA256 sha256 = SHA256.Create();
        // Each byte becomes two lower-case hex digits, so a 32-byte hash gives 64 characters.
        return string.Concat(sha256.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }
}
