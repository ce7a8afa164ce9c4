/*
 * Tests the update checks. They read the installed version from a package manifest, parse a
 * release manifest in JSON, and decide whether to offer a release. They also check a downloaded
 * package against the manifest's SHA-256 hash, using a local HTTP listener that serves both files.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DorbeFen.Tests.Shell;

public class AutoUpdateTests
{
    /// <summary>
    /// A minimal release manifest in which only the version and hash vary between tests.
    /// </summary>
    private static string Manifest(string version, string hash) =>
        $$"""{"version":"{{version}}","commit":"abc123","url":"https://example.test/DorbeFen.vsix","hash":"{{hash}}"}""";

    [Fact]
    public void The_installed_version_is_read_from_the_manifest_identity()
    {
        // The Version attribute is found even though the Identity element spans several lines, and
        // a manifest without it throws.
        Assert.Equal(new Version(1, 2, 3), "<PackageManifest>\n  <Identity Id=\"x\"\n    Version=\"1.2.3\" Language=\"en-US\" />".ParseManifestVersion());
        Assert.Throws<InvalidOperationException>(() => "<PackageManifest />".ParseManifestVersion());
    }

    [Fact]
    public void A_release_is_read_from_the_release_manifest()
    {
        var release = Manifest("1.2.3", "ABCD").ParseRelease();

        // The tag is "v" plus the version, the commit link is built from the commit id, and the
        // url and hash are kept as given.
        Assert.Equal(new ExtensionRelease("v1.2.3", new Version(1, 2, 3), "https://github.com/calsalia/DorbeFen/commits/abc123", "https://example.test/DorbeFen.vsix", "ABCD"), release);
        // The exact exception type for a malformed version is not pinned down.
        Assert.ThrowsAny<Exception>(() => Manifest("v1.2", "ABCD").ParseRelease());
    }

    [Fact]
    public void A_newer_release_is_offered_again_only_on_a_manual_check()
    {
        var release = Manifest("1.3", "").ParseRelease();

        // The second argument equals the release version here. An automatic check then stays
        // quiet, but a manual one offers the release again.
        Assert.False(release.ShouldOfferUpdate(new Version(1, 2), new Version(1, 3), isManual: false));
        Assert.True(release.ShouldOfferUpdate(new Version(1, 2), new Version(1, 3), isManual: true));
        // A release that is not newer than the installed version is never offered, even on a
        // manual check.
        Assert.False(release.ShouldOfferUpdate(new Version(1, 3), null, isManual: true));
        // Release 1.3.0 counts as newer than installed 1.3, because System.Version treats the
        // missing build part as -1.
        Assert.True(Manifest("1.3.0", "").ParseRelease().ShouldOfferUpdate(new Version(1, 3), null, isManual: false));
    }

    [Fact]
    public async Task The_downloaded_package_is_checked_against_the_hash_of_the_downloaded_manifest()
    {
        var vsix = Encoding.UTF8.GetBytes("package bytes");
        var prefix = $"http://127.0.0.1:{new Random().Next(20000, 60000)}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var serving = Task.Run(async () =>
        {
            // Exactly two requests are served, the manifest and then the package, after which the
            // task ends.
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                // The manifest's hash is the uppercase hex SHA-256 of the very bytes served as the
                // package.
                var body = context.Request.Url.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes(Manifest("2.0.0", vsix.ToSha256Hex().ToUpperInvariant())) : vsix;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        });

        var release = (await (prefix + "DorbeFen.json").DownloadStringAsync(CancellationToken.None)).ParseRelease();
        var bytes = await (prefix + "DorbeFen.vsix").DownloadBytesAsync(CancellationToken.None);
        await serving;

        // Case is ignored because the manifest carries uppercase hex.
        Assert.True(bytes.ToSha256Hex().EqualsIgnoreCase(release.VsixSha256));
        // Flipping one bit must change the hash, so a corrupted download is rejected.
        bytes[0] ^= 1;
        Assert.False(bytes.ToSha256Hex().EqualsIgnoreCase(release.VsixSha256));
    }
}
