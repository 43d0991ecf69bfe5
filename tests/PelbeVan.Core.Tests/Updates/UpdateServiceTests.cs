using System.Security.Cryptography;
using System.Text.Json;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Updates;
using PelbeVan.Stubs.UpdateFeed;

namespace PelbeVan.Core.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    private static readonly byte[] Installer = "MZ installer of the next release"u8.ToArray();
    private static readonly Version Next = new(UpdateService.CurrentVersion.Major, UpdateService.CurrentVersion.Minor,
                                               UpdateService.CurrentVersion.Build + 1);
    private readonly TempDir _dir = new();
    private readonly UpdateFeedServer _site;
    private readonly HttpMessageHandler _handler;
    private readonly UpdateService _updates;

    public UpdateServiceTests()
    {
        Directory.CreateDirectory(_dir.File("site"));
        File.WriteAllBytes(_dir.File("site/PelbeVan-setup.exe"), Installer);
        _site = new UpdateFeedServer(_dir.File("site"));
        _handler = _site.Forwarder();
        // As AppServices builds it: the feed and its hosts from the settings, the handler, the user agent.
        _updates = new UpdateService(
            new UpdateOptions { FeedUri = new Uri("https://updates.test/releases.json"), AllowedHosts = new[] { "updates.test" } },
            _handler, "PelbeVan/test");
    }

    public void Dispose()
    {
        _updates.Dispose();
        _handler.Dispose();
        _site.Dispose();
        _dir.Dispose();
    }

    private void Publish(Version version, string url = "https://updates.test/PelbeVan-setup.exe", string? sha256 = null) =>
        File.WriteAllText(_dir.File("site/releases.json"), JsonSerializer.Serialize(new
        {
            version = version.ToString(), date = "2026-12-01", url, size = Installer.Length,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(Installer)),
            notes = new { en = new[] { "Faster start" }, fr = new[] { "Démarrage plus rapide" } },
        }));

    private string UpdateDir => _dir.File("updates");

    [Fact]
    public async Task A_newer_version_is_found_and_the_same_version_is_not()
    {
        Publish(Next);
        var info = await _updates.CheckAsync("fr");
        Assert.NotNull(info);
        Assert.Equal(Next.ToString(3), info.Version.ToString(3));
        Assert.Equal(["Démarrage plus rapide"], info.Notes);
        Assert.Equal(Installer.Length, info.Size);

        Publish(UpdateService.CurrentVersion);
        Assert.Null(await _updates.CheckAsync("en"));
    }

    [Fact]
    public async Task The_installer_downloads_into_the_update_folder_and_its_hash_is_verified()
    {
        Publish(Next);
        var info = (await _updates.CheckAsync("en"))!;
        var path = await _updates.DownloadAsync(info, UpdateDir, null, CancellationToken.None);

        Assert.Equal(UpdateDir, Path.GetDirectoryName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.True(UpdateService.VerifyFile(path, info.Sha256.ToLowerInvariant()));
    }

    [Fact]
    public async Task A_wrong_hash_is_refused_and_the_file_not_kept()
    {
        Publish(Next, sha256: Convert.ToHexString(SHA256.HashData("another file"u8.ToArray())));
        var info = (await _updates.CheckAsync("en"))!;

        var e = await Assert.ThrowsAsync<LocalizedException>(() => _updates.DownloadAsync(info, UpdateDir, null, CancellationToken.None));
        Assert.Equal("Update.HashMismatch", e.Text.Key);
        Assert.Empty(Directory.GetFiles(UpdateDir));
    }

    [Theory]
    [InlineData("https://elsewhere.test/PelbeVan-setup.exe")]
    [InlineData("http://updates.test/PelbeVan-setup.exe")]
    public async Task A_download_not_over_https_from_an_allowed_host_is_refused(string url)
    {
        Publish(Next, url);
        var info = (await _updates.CheckAsync("en"))!;

        var e = await Assert.ThrowsAsync<LocalizedException>(() => _updates.DownloadAsync(info, UpdateDir, null, CancellationToken.None));
        Assert.Equal("Update.HostRefused", e.Text.Key);
        Assert.Empty(Directory.GetFiles(UpdateDir));
    }
}
