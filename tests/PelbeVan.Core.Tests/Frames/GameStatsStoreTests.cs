/*
 * Tests GameStatsStore, which keeps per-game session stats on disk. It builds a baseline from the
 * first sessions, grades later ones against it, and turns a game's levers off after a bad session.
 * Session builds stats for a given length, and Measured builds them from a real FrameHistogram. A
 * second store on the same folder reads back what the first saved.
 */
using PelbeVan.Core.Frames;

namespace PelbeVan.Core.Tests.Frames;

public class GameStatsStoreTests
{
    private static readonly DateTime T0 = new(2026, 12, 1, 18, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Frame count is seconds × fps. For example, 10 minutes at 120 fps gives 600 s and 72,000
    /// frames, with an average frame time of 1000 / 120 ≈ 8.3 ms.
    /// </summary>
    private static FrameStats Session(double avgFps, double low1Fps, double minutes = 10) =>
        new(minutes * 60, (long)(minutes * 60 * avgFps), avgFps, low1Fps, 1000 / avgFps);

    /// <summary>Six minutes at 144 fps with 1% of frames at 20 ms.</summary>
    private static FrameStats? Measured()
    {
        var h = new FrameHistogram();
        // 49,500 frames at 6.9 ms and 500 at 20 ms average 7.03 ms, about 142 fps, over roughly
        // 352 s. The slowest 1 % are the 20 ms frames, so the 1 % low is about 50 fps.
        for (var i = 0; i < 50_000; i++) h.Add(i % 100 == 0 ? 20 : 6.9);
        return h.Stats();
    }

    [Fact]
    public void Recorded_session_gets_its_stats_spread_and_a_gain_verdict_against_the_baseline()
    {
        using var dir = new TempDir();
        var store = new GameStatsStore(dir.Path);
        for (var i = 0; i < GameStatsStore.BaselineNeeded; i++)
            Assert.Equal(Verdict.Baseline, store.Record("cs2", T0.AddHours(i), Session(120, 40 + i), false, 95, false).Outcome);
        Assert.True(store.LeversAllowed("cs2"));

        var stats = Measured();
        Assert.NotNull(stats);
        Assert.InRange(stats.AvgFps, 135, 145);
        Assert.InRange(stats.Low1Fps, 49, 51);
        Assert.True(stats.Spread is { IsValid: true });

        // About 50 fps against the 41 reference counts as a gain; the 97 passed here comes out as
        // a GPU limit, while 50 in the next test comes out as CPU or game.
        var v = store.Record("cs2", T0.AddHours(5), stats, true, 97, false);
        Assert.Equal(Verdict.Gain, v.Outcome);
        Assert.Equal(GameLimit.Gpu, v.Limit);
        Assert.Equal(3, v.BaselineCount);
        Assert.NotNull(v.Session!.Spread);

        // Kept on disk: a new store reads the same report back.
        var report = new GameStatsStore(dir.Path).ReportAt(T0.AddHours(5));
        Assert.NotNull(report);
        Assert.Equal(Verdict.Gain, report.Verdict.Outcome);
        Assert.Equal(1, report.LeversSessionNumber);
        Assert.Equal(41, report.RefLow1Fps!.Value, 3);
    }

    [Fact]
    public void Verdict_thresholds_and_the_automatic_switch_off()
    {
        using var dir = new TempDir();
        var store = new GameStatsStore(dir.Path);
        // The baseline is three 10-minute sessions with a 1 % low of 50.
        for (var i = 0; i < 3; i++) store.Record("g", T0.AddHours(i), Session(100, 50), false, 50, false);

        // Too short: reported, not stored.
        Assert.Equal(Verdict.TooShort, store.Record("g", T0.AddHours(3), Session(100, 80, 2), true, 50, false).Outcome);
        Assert.Null(store.SessionAt(T0.AddHours(3)));
        // Within the margin, and a CPU-side limit; then a network-troubled one.
        var same = store.Record("g", T0.AddHours(4), Session(100, 51), true, 50, false);
        Assert.Equal((Verdict.NoChange, GameLimit.CpuOrGame), (same.Outcome, same.Limit));
        Assert.Equal(GameLimit.Connection, store.Record("g", T0.AddHours(5), Session(100, 50.5), true, null, true).Limit);
        Assert.True(store.LeversAllowed("g"));
        // A drop of more than 10% switches the levers off at once.
        var worse = store.Record("g", T0.AddHours(6), Session(100, 40), true, 50, false);
        Assert.Equal(Verdict.Worse, worse.Outcome);
        Assert.True(worse.LeversJustTurnedOff);
        Assert.False(store.LeversAllowed("g"));
        store.ResetLevers("g");
        Assert.True(store.LeversAllowed("g"));

        // A game that never measures is a black box: levers stay allowed without a baseline.
        Assert.Equal(Verdict.NotMeasured, store.Record("x", T0, null, false, null, false).Outcome);
        Assert.False(store.LeversAllowed("x"));
        store.Record("x", T0.AddHours(1), null, false, null, false);
        Assert.True(store.Unmeasurable("x"));
        Assert.True(store.LeversAllowed("x"));
    }
}
