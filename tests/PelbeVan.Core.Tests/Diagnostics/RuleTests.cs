using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tests.Diagnostics;

public class RuleTests
{
    [Fact]
    public void A_public_test_needs_consent_and_stops_at_the_daily_limit_until_the_next_day()
    {
        using var dir = new TempDir();
        var now = new DateTime(2026, 3, 1, 23, 0, 0);
        var usage = new SpeedTestUsage(dir.File("u.json"), () => now);
        using var mlab = new Ndt7SpeedTest();

        Assert.Equal(SpeedTestStart.ConsentNeeded, SpeedTestPolicy.TryStart(mlab, usage, false, false));
        Assert.Equal(0, usage.UsedToday);
        for (var i = 0; i < SpeedTestUsage.DailyLimit; i++)
            Assert.Equal(SpeedTestStart.Allowed, SpeedTestPolicy.TryStart(mlab, usage, true, false));
        Assert.Equal(SpeedTestStart.DailyLimitReached, SpeedTestPolicy.TryStart(mlab, usage, true, false));
        Assert.Equal(0, new SpeedTestUsage(dir.File("u.json"), () => now).RemainingToday);

        now = now.AddHours(2);
        Assert.Equal(SpeedTestUsage.DailyLimit, usage.RemainingToday);
        Assert.Equal(SpeedTestStart.Allowed, SpeedTestPolicy.TryStart(mlab, usage, false, true));
    }

    [Theory]
    [InlineData(20, 24.9, 0, "A+", Verdict.Good)]
    [InlineData(20, 25, 0, "A", Verdict.Good)]
    [InlineData(20, 79.9, 0, "B", Verdict.Watch)]
    [InlineData(20, 219.9, 0, "C", Verdict.Watch)]
    [InlineData(20, 220, 0, "D", Verdict.Fix)]
    [InlineData(20, 420, 0, "F", Verdict.Fix)]
    [InlineData(20, 10, 0, "A+", Verdict.Good)]   // faster under load: no added delay
    [InlineData(20, 21, 6, "F", Verdict.Fix)]     // most probes lost under load: saturated
    public void Bufferbloat_grades_follow_the_added_delay(double idle, double loaded, int lost, string grade, Verdict verdict)
    {
        var load = new LoadCheck(idle, loaded, 100, "x", Samples: lost > 0 ? 10 : 0, Lost: lost);
        Assert.Equal(grade, load.Grade);
        Assert.Equal(verdict, ConnectionAnalysis.LoadVerdict(load));
    }

    [Theory]
    [InlineData(false, 4.9, 0, Verdict.Good)]
    [InlineData(false, 5, 0, Verdict.Watch)]
    [InlineData(true, 14.9, 0, Verdict.Good)]
    [InlineData(true, 15, 0, Verdict.Watch)]
    [InlineData(true, 50, 0, Verdict.Fix)]
    [InlineData(false, 2, 1, Verdict.Watch)]    // 1 of 100 lost
    [InlineData(false, 2, 2, Verdict.Fix)]      // 2 %
    public void Router_verdicts_follow_the_latency_and_loss_bars(bool wifi, double avgMs, int lost, Verdict expected)
    {
        var router = new PingResult("router", new PingStats(100, lost, avgMs, avgMs, avgMs, 0));
        var f = ConnectionAnalysis.Analyze(wifi, router, null, null, null, Text.Of("Check.LoadNotRun"), null);
        Assert.Equal(expected, f[0].Verdict);
    }

    [Fact]
    public void The_overall_verdict_is_the_worst_measured_one()
    {
        Finding F(Verdict v) => new("x", v, Text.Empty, null, null, null);
        ConnectionReport R(params Verdict[] v) => new(DateTimeOffset.UtcNow, false, null, new PingResult("internet", null), null,
            null, null, null, v.Select(F).ToList());

        Assert.Equal(Verdict.Watch, R(Verdict.Good, Verdict.NotMeasured, Verdict.Watch).Overall);
        Assert.Equal(Verdict.NotMeasured, R(Verdict.NotMeasured).Overall);
    }
}
