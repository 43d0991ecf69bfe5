using System.Net.NetworkInformation;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// A download/upload test target, LibreSpeed-style: a download URL format carrying the chunk
/// size in bytes, and a POST-only upload URL (LibreSpeed's upload pages also answer GET, which
/// makes a GET-based upload unmeasurable).
/// </summary>
public sealed record SpeedTestServer(
    string Name,
    string DownloadUrlFormat,
    string UploadUrl,
    long ChunkBytes = 25_000_000)
{
    /// <summary>Cloudflare's speed-test backend is the most dependable default; plain HTTPS, no TLS heroics.</summary>
    public static readonly SpeedTestServer Cloudflare =
        new("Cloudflare", "https://speed.cloudflare.com/__down?bytes={0}", "https://speed.cloudflare.com/__up");

    public static IReadOnlyList<SpeedTestServer> Defaults { get; } = new[] { Cloudflare };

    /// <summary>Build from a LibreSpeed-compatible root URL.</summary>
    public static SpeedTestServer LibreSpeed(string name, Uri baseUrl)
    {
        // The trailing slash is trimmed so the appended paths don't produce "//".
        var b = baseUrl.AbsoluteUri.TrimEnd('/');
        // The doubled braces produce a literal {1} in the format string.
        return new SpeedTestServer(name, $"{b}/garbage.php?ckSize={{1}}", $"{b}/empty.php");
    }
}
