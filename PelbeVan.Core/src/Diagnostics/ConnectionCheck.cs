/*
 * Runs the connection measurements one after another in a fixed order: router ping series,
 * internet ping series, DNS benchmark, download and upload loaded latency, and path MTU. It then
 * passes everything to ConnectionAnalysis.Analyze and wraps the findings in a ConnectionReport.
 * All network access goes through IConnectionProbes, so a substitute can replace the real probes,
 * and the ping interval can be shortened. Progress reports six numbered steps, and step 5 is
 * reported on every path that does not throw.
 */
using PelbeVan.Core.Localization;
using System.Diagnostics;
using System.Net;

namespace PelbeVan.Core.Diagnostics;

public sealed class ConnectionCheck
{
    public const string InternetHost = "1.1.1.1";
    // number of ping packets sent to each target - enough to estimate packet loss
    public const int PingCount = 25;
    /// <summary>
    /// With 25 pings and a delay after each one, a series lasts at least 5 seconds plus the reply
    /// times.
    /// </summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromMilliseconds(200);

    public sealed record Step(int Index, int Total, Text Label);

    private readonly IConnectionProbes _probes;
    private readonly TimeSpan _interval;

    /// <summary>
    /// A null argument selects the real probes or the default 200 ms interval.
    /// </summary>
    public ConnectionCheck(IConnectionProbes? probes = null, TimeSpan? pingInterval = null)
    {
        _probes = probes ?? new RealProbes();
        _interval = pingInterval ?? PingInterval;
    }

    // Runs the whole connection check in order and returns a report. 'wifi' only changes
    // the interpretation of the numbers (the Wi-Fi penalty), 'load' (the speed test
    // engine) is optional - without it, the loaded latency test does not run.
    public async Task<ConnectionReport> RunAsync(
        string? gateway, bool wifi, int localMtu,
        string? currentDns, IReadOnlyList<(string Name, string Ip)> otherDns,
        ISpeedTestProvider? load, Text loadSkipped,
        IProgress<Step>? progress, CancellationToken ct)
    {
        progress?.Report(new Step(1, 6, Text.Of("Check.StepRouter")));
        // Without a gateway the router result is null, and Analyze reports it as NotMeasured.
        var router = gateway == null ? null : new PingResult("router", await PingSeriesAsync(gateway, ct).ConfigureAwait(false));

        progress?.Report(new Step(2, 6, Text.Of("Check.StepInternet")));
        var internet = new PingResult("internet", await PingSeriesAsync(InternetHost, ct).ConfigureAwait(false));

        progress?.Report(new Step(3, 6, Text.Of("Check.StepDns")));
        DnsCheck? dns = null;
        // DNS is benchmarked only when the current server is a parseable IP address. Otherwise dns
        // stays null and Analyze reports it as NotMeasured.
        if (currentDns != null && IPAddress.TryParse(currentDns, out var cur))
        {
            var currentBench = await _probes.DnsAsync("current", cur, ct).ConfigureAwait(false);
            DnsBenchResult? best = null;
            foreach (var (name, ipText) in otherDns)
            {
                // Entries with the same text as the current server, and entries that do not parse
                // as an address, are skipped.
                if (ipText == currentDns || !IPAddress.TryParse(ipText, out var ip)) continue;
                var bench = await _probes.DnsAsync(name, ip, ct).ConfigureAwait(false);
                // Best is the usable server with the lowest median. On a tie, the earlier entry is
                // kept.
                if (bench.Usable && (best == null || bench.MedianMs < best.MedianMs)) best = bench;
            }
            // An unusable current server is recorded with a null time, which Analyze turns into a
            // Fix.
            dns = new DnsCheck(currentBench.Usable ? currentBench.MedianMs : null, currentBench.Failures, best?.Name, best?.MedianMs);
        }

        progress?.Report(new Step(4, 6, Text.Of("Check.StepLoad")));
        LoadCheck? loadDown = null;
        LoadCheck? loadUp = null;
        Text? loadUpSkipped = null;
        // The idle latency is the internet series average, which serves as the baseline for the
        // loaded comparison.
        var idleMs = internet.Stats.AvgMs;
        // The load tests run only when the internet target answered at least 3 times.
        if (load != null && internet.Stats.Sent - internet.Stats.Lost >= 3)
        {
            bool downFailed = false;
            try
            {
                loadDown = await LoadedLatencyAsync(t => load.MeasureDownloadAsync(10, 4, null, t), idleMs, ct).ConfigureAwait(false);
            }
            catch (LocalizedException ex) { loadSkipped = ex.Text; downFailed = true; }
            progress?.Report(new Step(5, 6, Text.Of("Check.StepLoadUp")));
            // A failed download test skips the upload test with the same reason.
            if (downFailed) { loadUpSkipped = loadSkipped; }
            else
            {
                try { loadUp = await LoadedLatencyAsync(t => load.MeasureUploadAsync(10, 3, null, t), idleMs, ct).ConfigureAwait(false); }
                catch (LocalizedException ex) { loadUpSkipped = ex.Text; }
            }
        }
        else
        {
            // A provider was given but the internet was too unreliable, so the skip reason is
            // replaced.
            if (load != null) loadSkipped = Text.Of("Check.LoadNoInternet");
            loadUpSkipped = loadSkipped;
            progress?.Report(new Step(5, 6, Text.Of("Check.StepLoadUp")));
        }

        progress?.Report(new Step(6, 6, Text.Of("Check.StepMtu")));
        MtuCheck? mtu = null;
        // The MTU probe runs only if the internet target answered at least once.
        if (internet.Stats.Sent - internet.Stats.Lost > 0)
        {
            var pathMtu = await _probes.PathMtuAsync(InternetHost, ct).ConfigureAwait(false);
            mtu = new MtuCheck(pathMtu, localMtu);
        }

        var findings = ConnectionAnalysis.Analyze(wifi, router, internet, dns, loadDown, loadSkipped, mtu, loadUp, loadUpSkipped);
        return new ConnectionReport(DateTimeOffset.UtcNow, wifi, router, internet, dns, loadDown, mtu, loadSkipped, findings, loadUp, loadUpSkipped);
    }

    private async Task<PingStats> PingSeriesAsync(string host, CancellationToken ct)
    {
        var samples = new List<double?>();
        for (int i = 0; i < PingCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            samples.Add(await _probes.PingAsync(host, ct).ConfigureAwait(false));
            // The delay also runs after the last ping, and cancellation during it throws.
            await Task.Delay(_interval, ct).ConfigureAwait(false);
        }
        return PingStats.Compute(samples);
    }

    // Measures latency while a real line load is running: starts the test, and at the
    // same time keeps pinging the same target as usual. The average of the results = "loaded latency".
    private async Task<LoadCheck?> LoadedLatencyAsync(Func<CancellationToken, Task<SpeedResult>> measure, double idleMs, CancellationToken ct)
    {
        // The linked source lets the caller's token stop the pinger, and it also lets the
        // measurement's end stop the pinger on its own.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var loaded = new List<double?>();
        var sw = Stopwatch.StartNew();
        var pinger = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var v = await _probes.PingAsync(InternetHost, stop.Token).ConfigureAwait(false);
                    // the first moment of the test is still "idle" - only count with the loaded part
                    if (sw.Elapsed > TimeSpan.FromSeconds(1) && !stop.IsCancellationRequested)
                        lock (loaded) loaded.Add(v);
                    await Task.Delay(_interval, stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
        });
        SpeedResult result;
        try
        {
            result = await measure(ct).ConfigureAwait(false);
        }
        finally
        {
            // Stopping in finally ends the pinger even when the measurement throws. Awaiting it
            // means no sample is added after the snapshot below.
            stop.Cancel();
            try { await pinger.ConfigureAwait(false); } catch { }
        }

        List<double?> samples;
        lock (loaded) samples = loaded.ToList();
        var stats = PingStats.Compute(samples);
        var got = stats.Sent - stats.Lost;
        // too little "under load" data - there is no comparison, do not invent one
        if (stats.Sent < 3) return null;
        // With no replies, the loaded latency falls back to the idle value.
        var load = new LoadCheck(idleMs, got > 0 ? stats.AvgMs : idleMs, result.Mbps, result.Server, stats.Sent, stats.Lost, stats.JitterMs);
        // everything lost means the line was not loaded, there is no loaded test
        if (got < 3 && !load.Saturated) return null;
        return load;
    }
}
