/*
 * Runs ConnectionCheck end to end over scripted probes and an unreachable speed test. It then
 * checks the findings, the overall verdict, the DNS comparison, the progress steps and the
 * plain-text copy. FakeProbes stands in for the network: each ping host has a script keyed by
 * attempt number, DNS names map to a time or to failure, and every MTU probe returns the same
 * value. SyncProgress records progress reports in the order they are made.
 */
using System.Net;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Stubs;

namespace PelbeVan.Core.Tests.Diagnostics;

public class ConnectionCheckTests
{
    /// <summary>Pings answer from a per-host script (null = lost); DNS and MTU from fixed tables.</summary>
    private sealed class FakeProbes(Dictionary<string, Func<int, double?>> pings, Dictionary<string, double?> dns, int mtu)
        : IConnectionProbes
    {
        /// <summary>
        /// Counts pings per host, so each script sees attempt numbers 1, 2, 3 and so on; the lock
        /// keeps the count right if pings run concurrently.
        /// </summary>
        private readonly Dictionary<string, int> _attempts = new();
        public Task<double?> PingAsync(string host, CancellationToken ct)
        {
            lock (_attempts) { _attempts[host] = _attempts.GetValueOrDefault(host) + 1; return Task.FromResult(pings[host](_attempts[host])); }
        }
        /// <summary>
        /// A null time stands for a failed lookup and is reported as one failure; a time is
        /// reported as one success.
        /// </summary>
        public Task<DnsBenchResult> DnsAsync(string name, IPAddress server, CancellationToken ct) =>
            Task.FromResult(dns[name] is { } ms ? new DnsBenchResult(name, server, ms, 1, 0) : new DnsBenchResult(name, server, 0, 1, 1));
        public Task<int> PathMtuAsync(string host, CancellationToken ct) => Task.FromResult(mtu);
    }

    [Fact]
    public async Task A_check_finds_the_lossy_line_the_slow_dns_and_the_mtu_and_copies_as_text()
    {
        // The internet script drops attempts 10, 20 and so on, a 10 % loss, which grades as Fix
        // with an ISP cause; an MTU of 1400 against the 1500 passed in grades as Watch.
        var probes = new FakeProbes(
            new() { ["192.168.1.1"] = _ => 2, [ConnectionCheck.InternetHost] = i => i % 10 == 0 ? null : 20 },
            new() { ["current"] = 60, ["Cloudflare"] = 12, ["Dead"] = null }, mtu: 1400);
        // The load test goes to a speed test that cannot be reached: its error becomes the reason.
        var dead = $"http://127.0.0.1:{LocalSpeedTestServer.FreePort()}/ndt7";
        // The locate URL points at a free local port with no listener, so both load tests fail
        // with the unreachable error.
        using var speed = SpeedTestProviders.Create(
            PelbeVanSettings.Parse($$"""{"speedTestLocateUrl":"{{dead}}"}""")!, "PelbeVan-test/1.0");
        var steps = new List<int>();

        var r = await new ConnectionCheck(probes, TimeSpan.Zero).RunAsync("192.168.1.1", false, 1500,
            "10.0.0.1", [("Dead", "9.9.9.9"), ("Cloudflare", "1.1.1.1")], speed, Text.Of("Check.LoadNotRun"),
            new SyncProgress<ConnectionCheck.Step>(s => steps.Add(s.Index)), default);

        // There is one report per step, 1 through 6, in order; SyncProgress is used because
        // Progress<T> delivers reports asynchronously, which could leave this list incomplete at
        // this point.
        Assert.Equal([1, 2, 3, 4, 5, 6], steps);
        Assert.Equal(
            [("router", Verdict.Good), ("internet", Verdict.Fix), ("dns", Verdict.Watch), ("load", Verdict.NotMeasured),
             ("loadup", Verdict.NotMeasured), ("mtu", Verdict.Watch)],
            r.Findings.Select(f => (f.Area, f.Verdict)));
        Assert.Equal(Verdict.Fix, r.Overall);
        // The current resolver's 60 ms is compared with the fastest usable alternative; Dead fails
        // its lookup, so the 12 ms one is kept.
        Assert.Equal(new DnsCheck(60, 0, "Cloudflare", 12), r.Dns);
        Assert.Equal("Speed.Unreachable", r.LoadSkippedReason!.Key);
        Assert.Equal("Speed.Unreachable", r.Findings.Single(f => f.Area == "loadup").Summary.Key);
        Assert.Equal("Check.InternetCauseIsp", r.Findings[1].Cause!.Key);

        var text = ConnectionAnalysis.ToPlainText(r, "1.2.3", "Windows 11");
        Assert.Contains($"[{Loc.T("Check.Area.internet")}] {Loc.T("Verdict.Fix")}", text);
        Assert.Contains(Loc.F("Check.CopyOverall", Loc.T("Verdict.Fix")), text);
        // Each finding becomes one line that starts with its bracketed area name, six lines in
        // all.
        Assert.Equal(6, text.Split("\n").Count(l => l.StartsWith('[')));
    }
}

/// <summary>Reports at once on the caller's thread.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback inline, with no synchronization context and no thread hop.
    /// </summary>
    public void Report(T value) => report(value);
}
