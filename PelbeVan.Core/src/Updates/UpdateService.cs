using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Updates;

/// <summary>
/// Checks the release feed and fetches the installer. The feed is one JSON object, the latest release:
/// <code>{"version":"1.4.0","date":"2026-11-30","url":"https://host/PelbeVan-1.4.0.exe","size":52428800,
///  "sha256":"(64 hex)","notes":{"en":["..."],"fr":["..."],"de":["..."]}}</code>
/// The feed and the installer come only over https from a host in <see cref="UpdateOptions.AllowedHosts"/>,
/// and redirects are not followed. The installer is kept only once its SHA-256 matches the feed's.
/// Every failure surfaces as a <see cref="LocalizedException"/>, except a cancellation the caller asked for.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly UpdateOptions _options;
    private readonly HttpClient _http;

    /// <param name="handler">Replaces the network (tests); it stays owned by the caller.</param>
    public UpdateService(UpdateOptions options, HttpMessageHandler? handler, string userAgent)
    {
        _options = options;
        _http = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler, disposeHandler: false);
        // Bounds the wait for the response headers; an installer's body is read past it.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>The running program's version: the app's (entry) assembly, not this library's.</summary>
    public static Version CurrentVersion { get; } =
        Full((Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version ?? new Version(0, 0));

    /// <summary>The release in the feed when it is newer than <see cref="CurrentVersion"/>, else null. Its notes
    /// are in <paramref name="language"/>, or in English when the feed has none in it.</summary>
    public async Task<UpdateInfo?> CheckAsync(string language, CancellationToken ct = default)
    {
        Feed? feed;
        try
        {
            using var resp = await GetAsync(_options.FeedUri, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            feed = JsonSerializer.Deserialize<Feed>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                                                    JsonSerializerOptions.Web);
        }
        catch (Exception e) when (e is not LocalizedException && !ct.IsCancellationRequested)
        {
            throw new LocalizedException(Text.Of("Update.CheckFailed"), e);
        }
        if (feed is null || !Version.TryParse(feed.Version, out var version) || feed.Sha256 is null ||
            !Uri.TryCreate(feed.Url, UriKind.Absolute, out var url))
            throw new LocalizedException(Text.Of("Update.CheckFailed"));

        version = Full(version);
        if (version <= CurrentVersion) return null;
        var notes = feed.Notes?.GetValueOrDefault(language) ?? feed.Notes?.GetValueOrDefault(Loc.DefaultLanguage) ?? [];
        return new UpdateInfo(version, feed.Date, notes, url, feed.Size, feed.Sha256);
    }

    /// <summary>
    /// Downloads the installer into <paramref name="directory"/> under a temporary name, checks its SHA-256
    /// against the feed's and only then moves it into place; returns its path. A file that fails the check
    /// is deleted. Progress goes from 0 to 1.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, string directory, IProgress<double>? progress,
                                            CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var ext = Path.GetExtension(info.Url.AbsolutePath).Equals(".msi", StringComparison.OrdinalIgnoreCase) ? ".msi" : ".exe";
        var path = Path.Combine(directory, "PelbeVan-" + info.Version.ToString(3) + ext);
        var part = path + ".part";
        try
        {
            using var resp = await GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(part))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
                }
            }
            if (!VerifyFile(part, info.Sha256))
                throw new LocalizedException(Text.Of("Update.HashMismatch"));
            File.Move(part, path, overwrite: true);
            progress?.Report(1.0);
            return path;
        }
        catch (Exception e)
        {
            // Nothing unverified stays behind.
            try { File.Delete(part); } catch (IOException) { }
            if (e is LocalizedException || ct.IsCancellationRequested) throw;
            throw new LocalizedException(Text.Of("Update.DownloadFailed"), e);
        }
    }

    /// <summary>True when the file's SHA-256 equals <paramref name="sha256Hex"/> (hex, any case).</summary>
    public static bool VerifyFile(string path, string sha256Hex)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256Hex, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>An https address on an allowed host, answered 200; anything else throws.</summary>
    private async Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption completion, CancellationToken ct)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || !_options.AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            throw new LocalizedException(Text.Of("Update.HostRefused", uri.Host));
        var resp = await _http.GetAsync(uri, completion, ct).ConfigureAwait(false);
        // A redirect is not followed: it fails here like any other status than 200.
        if (resp.StatusCode == System.Net.HttpStatusCode.OK) return resp;
        resp.Dispose();
        throw new HttpRequestException("HTTP " + (int)resp.StatusCode + " from " + uri.Host, null, resp.StatusCode);
    }

    /// <summary>1.4 and 1.4.0.0 compare equal, and ToString(3) never fails.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private sealed record Feed(string? Version, DateOnly Date, string? Url, long Size, string? Sha256,
                               Dictionary<string, string[]>? Notes);
}
