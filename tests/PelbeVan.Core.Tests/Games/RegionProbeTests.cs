/*
 * Measures the regions of a built-in provider through RegionProbe with a scripted connect timer,
 * then checks the summary figures and Best. FakeTimer gives each host its next scripted time on
 * each attempt, so the median, jitter and loss can be worked out by hand.
 */
using PelbeVan.Core.Games;

namespace PelbeVan.Core.Tests.Games;

public class RegionProbeTests
{
    /// <summary>Connect times per host, one per attempt; null is a lost connect.</summary>
    private sealed class FakeTimer(Dictionary<string, double?[]> times) : ITcpTimer
    {
        /// <summary>
        /// This counts attempts per host and picks which scripted time the next attempt returns.
        /// </summary>
        private readonly Dictionary<string, int> _attempts = new();
        public List<(string Host, int Port)> Calls { get; } = new();

        public Task<double?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
        {
            // The lock keeps the counter and the call list consistent if connects for several
            // hosts overlap.
            lock (Calls)
            {
                Calls.Add((host, port));
                // The counter is 1-based after the increment, and the modulo wraps it, so a sixth
                // attempt on a five-entry array reads t[0]. A host with no entry gets null, a lost
                // connect, on every attempt.
                var i = _attempts[host] = _attempts.GetValueOrDefault(host) + 1;
                return Task.FromResult(times.TryGetValue(host, out var t) ? t[(i - 1) % t.Length] : null);
            }
        }
    }

    [Fact]
    public async Task Region_measure_picks_the_fastest_usable_region()
    {
        var aws = GameCatalog.Builtin().Providers.Single(p => p.Id == "aws");
        var timer = new FakeTimer(new()
        {
            ["dynamodb.eu-west-2.amazonaws.com"] = [30, 32, 31, 90, 29],
            ["dynamodb.eu-central-1.amazonaws.com"] = [20, null, null, null, 21],  // fast but mostly lost
            ["dynamodb.us-east-1.amazonaws.com"] = [95, 96, 94, 95, 97],
        });
        // The second callback completes at once, so the probe never waits on real time.
        var results = await new RegionProbe(timer, (_, _) => Task.CompletedTask)
            .MeasureAsync(aws);

        // There is one result per region, in catalog order, including regions with no scripted
        // times, whose attempts are all lost.
        Assert.Equal(aws.Regions.Select(r => r.Id), results.Select(r => r.Region.Id));
        Assert.Equal(RegionProbe.Attempts * aws.Regions.Count, timer.Calls.Count);
        Assert.All(timer.Calls, c => Assert.Equal(443, c.Port));
        var best = RegionProbe.Best(results);
        Assert.Equal("eu-west-2", best!.Region.Id);
        // The sorted samples 29, 30, 31, 32 and 90 give a median of 31.
        Assert.Equal((31.0, 0), (best.MedianMs, best.Lost));
        // 30.75 is the mean gap between consecutive samples in attempt order: (2 + 1 + 59 + 61) /
        // 4.
        Assert.Equal(30.75, best.JitterMs!.Value, 3);
        var lossy = results.Single(r => r.Region.Id == "eu-central-1");
        // Three lost connects out of five is 60 %, which makes the region unusable despite its
        // fast answers.
        Assert.Equal((false, 60.0), (lossy.Usable, lossy.LossPct));
        // When the only regions are the lossy one and one that never answered, none qualifies and
        // Best returns null.
        Assert.Null(RegionProbe.Best(results.Where(r => r.Region.Id is "eu-central-1" or "ap-northeast-1")));
    }
}
