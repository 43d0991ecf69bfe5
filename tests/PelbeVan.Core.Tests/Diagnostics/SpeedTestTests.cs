/*
 * Runs the speed test providers against a local test server. The tests cover a full run through
 * policy, download, upload and history, cancellation in mid-transfer, and the error when no server
 * answers. Settings parses JSON that points the locate and server URLs at the chosen server. The
 * usage and history files live in a TempDir, so fresh instances can read back what was stored.
 */
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Stubs;

namespace PelbeVan.Core.Tests.Diagnostics;

public class SpeedTestTests
{
    private sealed class Samples : IProgress<SpeedSample>
    {
        /// <summary>
        /// Reports can arrive from any thread, hence the lock on each add.
        /// </summary>
        public readonly List<SpeedSample> Seen = [];
        public void Report(SpeedSample s) { lock (Seen) Seen.Add(s); }
    }

    private static PelbeVanSettings Settings(string json) => PelbeVanSettings.Parse(json)!;

    // As the dashboard runs it: policy, download, upload, then the record into history.
    [Theory]
    [InlineData("mlab", 1)]
    [InlineData("librespeed", 0)]
    public async Task A_test_through_the_providers_measures_both_ways_and_counts_only_public_tests(string provider, int counted)
    {
        using var server = new LocalSpeedTestServer(TimeSpan.FromSeconds(1));
        using var dir = new TempDir();
        using var speed = SpeedTestProviders.Create(Settings(
            $$"""{"speedTestProvider":"{{provider}}","speedTestLocateUrl":"{{server.LocateUrl}}","speedTestServerUrl":"{{server.Root}}"}"""),
            "PelbeVan-test/1.0");
        // The usage clock is pinned to one moment so the day cannot change during the test.
        var today = DateTime.Now;
        var usage = new SpeedTestUsage(dir.File("speedtest-usage.json"), () => today);
        var history = new SpeedTestHistory(dir.File("speedtest-history.json"));

        // newlyConsented alone permits the start; the public provider counts it as one use and the
        // other provider counts nothing, as the last assertions check.
        Assert.Equal(SpeedTestStart.Allowed, SpeedTestPolicy.TryStart(speed, usage, false, newlyConsented: true));
        var live = new Samples();
        var down = await speed.MeasureDownloadAsync(1, 2, live, default);
        var up = await speed.MeasureUploadAsync(1, 2, live, default);
        // The record keeps only the down and up rates and the server; its other fields are null.
        history.Add(new SpeedTestRecord(DateTimeOffset.UtcNow, down.Mbps, up.Mbps, null, down.Server, null, null, null));

        Assert.True(down.Mbps > 0 && up.Mbps > 0);
        Assert.Contains(live.Seen, s => s.Mbps > 0);
        // A new history instance on the same file reads back the single record.
        Assert.Equal(down.Mbps, new SpeedTestHistory(dir.File("speedtest-history.json")).Items.Single().DownMbps);
        Assert.Equal(counted, new SpeedTestUsage(dir.File("speedtest-usage.json"), () => today).UsedToday);
        if (provider == "mlab") Assert.Equal("M-Lab loc01", down.Server);
    }

    // Cancelled from the live rate, as the dashboard's Cancel does in mid-transfer.
    [Fact]
    public async Task Cancelling_an_mlab_test_in_mid_transfer_ends_as_cancelled_not_as_an_error()
    {
        using var server = new LocalSpeedTestServer(TimeSpan.FromSeconds(30));
        using var speed = SpeedTestProviders.Create(Settings(
            $$"""{"speedTestLocateUrl":"{{server.LocateUrl}}"}"""), "PelbeVan-test/1.0");
        // Ten rounds in each direction, because cancelling during a transfer depends on timing.
        for (var i = 0; i < 10; i++)
            foreach (var upload in new[] { false, true })
            {
                using var cts = new CancellationTokenSource();
                // Cancels on the first sample with a positive rate, which falls in the middle of
                // the transfer; ThrowsAnyAsync accepts any subclass of OperationCanceledException.
                var live = new Progress<SpeedSample>(s => { if (s.Mbps > 0) cts.Cancel(); });
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => upload
                    ? speed.MeasureUploadAsync(1, 1, live, cts.Token)
                    : speed.MeasureDownloadAsync(1, 1, live, cts.Token));
            }
    }

    [Theory]
    [InlineData("mlab")]
    [InlineData("librespeed")]
    public async Task An_unreachable_server_gives_the_unreachable_error(string provider)
    {
        // Nothing listens on the port FreePort returns here, so the connection fails and is
        // reported as Speed.Unreachable.
        var dead = $"http://127.0.0.1:{LocalSpeedTestServer.FreePort()}/";
        using var speed = SpeedTestProviders.Create(Settings(
            $$"""{"speedTestProvider":"{{provider}}","speedTestLocateUrl":"{{dead}}v2/nearest/ndt/ndt7","speedTestServerUrl":"{{dead}}"}"""),
            "PelbeVan-test/1.0");

        var e = await Assert.ThrowsAsync<LocalizedException>(() => speed.MeasureDownloadAsync(1, 1, null, default));
        Assert.Equal("Speed.Unreachable", e.Text.Key);
    }
}
