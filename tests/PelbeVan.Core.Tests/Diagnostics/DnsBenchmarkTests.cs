using System.Net;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Stubs;

namespace PelbeVan.Core.Tests.Diagnostics;

public class DnsBenchmarkTests
{
    // Ranked as the DNS page ranks them: usable ones by median, the failing one left out.
    [Fact]
    public async Task Resolvers_rank_by_median_and_a_failing_one_is_not_usable()
    {
        using var fast = new LocalDnsResponder();
        using var slow = new LocalDnsResponder(TimeSpan.FromMilliseconds(60));
        using var failing = new LocalDnsResponder(rcode: 2);
        string[] names = ["example.com", "example.org"];

        var results = new List<DnsBenchResult>();
        foreach (var (name, r) in new[] { ("slow", slow), ("failing", failing), ("fast", fast) })
            results.Add(await new DnsBenchmark(r.Port).MeasureAsync(name, IPAddress.Loopback, names, rounds: 2, timeoutMs: 1000));

        Assert.Equal(["fast", "slow"], results.Where(r => r.Usable).OrderBy(r => r.MedianMs).Select(r => r.Name));
        Assert.True(results[0].MedianMs >= 60);
        var bad = results[1];
        Assert.False(bad.Usable);
        Assert.Equal(4, bad.Failures);
    }
}
