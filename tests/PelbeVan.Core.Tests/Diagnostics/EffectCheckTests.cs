/*
 * Checks EffectCheck.Compare, which pairs a before report with an after report and gives a verdict
 * for each metric measured on both sides.
 */
using PelbeVan.Core.Diagnostics;

namespace PelbeVan.Core.Tests.Diagnostics;

public class EffectCheckTests
{
    /// <summary>
    /// Builds a wired report that holds only an internet ping plus optional download and upload
    /// load checks.
    /// </summary>
    internal static ConnectionReport Report(PingStats internet, LoadCheck? load = null, LoadCheck? loadUp = null) =>
        new(DateTimeOffset.UtcNow, false, null, new PingResult("internet", internet), null, load, null, null, [], loadUp);

    [Fact]
    public void Before_and_after_compare_beyond_the_noise_margins_on_what_both_measured()
    {
        var before = Report(new PingStats(100, 0, 40, 30, 50, 4), load: new LoadCheck(40, 140, 100, "x"),
            loadUp: new LoadCheck(40, 90, 20, "x"));
        // The average falls from 40 to 35 ms (Better), jitter goes from 4 to 5 within the margin
        // (Same), loss rises from 0 to 4 (Worse), and download under load falls from 140 to 55 ms
        // (Better). Upload has no after value, so it is left out.
        var after = Report(new PingStats(100, 4, 35, 30, 50, 5), load: new LoadCheck(35, 55, 100, "x"));

        Assert.Equal(
            [("ping", EffectVerdict.Better), ("jitter", EffectVerdict.Same), ("loss", EffectVerdict.Worse), ("down", EffectVerdict.Better)],
            EffectCheck.Compare(before, after).Select(l => (l.Metric, l.Verdict)));
        // A dead channel on one side has no average to compare.
        Assert.Empty(EffectCheck.Compare(before, Report(new PingStats(100, 100, 0, 0, 0, 0))));
    }
}
