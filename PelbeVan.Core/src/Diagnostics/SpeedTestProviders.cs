using PelbeVan.Core.Configuration;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Builds the speed test the settings choose: "cloudflare" or "librespeed" (with
/// <c>speedTestServerUrl</c>) over plain HTTP transfers, anything else the M-Lab ndt7 test,
/// whose locate service <c>speedTestLocateUrl</c> can replace.
/// </summary>
public static class SpeedTestProviders
{
    public static ISpeedTestProvider Create(PelbeVanSettings settings, string userAgent)
    {
        switch (settings.SpeedTestProvider?.Trim().ToLowerInvariant())
        {
            case "cloudflare":
                return new SpeedTestService(SpeedTestServer.Defaults, userAgent: userAgent);
            // Without a usable server root the LibreSpeed choice falls back to the default servers.
            case "librespeed":
                return new SpeedTestService(
                    WebUri(settings.SpeedTestServerUrl) is { } root ? [SpeedTestServer.LibreSpeed(root.Host, root)] : null,
                    userAgent: userAgent);
            default:
                var options = new Ndt7Options();
                if (WebUri(settings.SpeedTestLocateUrl) is { } locate)
                    options = options with { LocateUrl = locate, UseTls = locate.Scheme == Uri.UriSchemeHttps };
                return new Ndt7SpeedTest(options, userAgent);
        }
    }

    private static Uri? WebUri(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;
}
