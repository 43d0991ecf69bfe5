/*
 * Feeds hand-built ticks into EventDetector, AlertPolicy and HistoryStore and checks the
 * thresholds each one keeps. Tick builds one second's results for a gateway and a public target,
 * and Feed runs a span of seconds through one detector, gathering every change. Alerts follow a
 * clock variable the test sets by hand, with state kept in a file. Retention is checked through
 * ticks and events written days back and then one flush.
 */
using PelbeVan.Core.Live;

namespace PelbeVan.Core.Tests.Live;

/// <summary>The rules the monitor rests on: event thresholds, the alert policy, history retention.</summary>
public class LiveRulesTests
{
    static readonly DateTime T0 = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The gateway answers in 2 ms unless a value is given; passing null for it loses the gateway
    /// too.
    /// </summary>
    static LiveTick Tick(int second, double? publicMs, double? gatewayMs = 2) =>
        new(T0.AddSeconds(second), [new("127.0.0.2", TargetRole.Gateway, gatewayMs), new("127.0.0.1", TargetRole.Public, publicMs)], "127.0.0.2");

    static List<EventChange> Feed(EventDetector d, int from, int to, Func<int, double?> ms)
    {
        var all = new List<EventChange>();
        // from is included and to is not, so Feed(d, 0, 19, ...) runs nineteen ticks.
        for (var s = from; s < to; s++) all.AddRange(d.Process(Tick(s, ms(s))));
        return all;
    }

    [Fact]
    public void A_spike_needs_a_baseline_turns_sustained_after_ten_seconds_and_ends_after_ten_quiet()
    {
        var d = new EventDetector();
        // Seconds 0 to 18 are nineteen samples, and even at 200 ms they raise nothing.
        Assert.Empty(Feed(d, 0, 19, _ => 200));                      // no baseline before 20 samples
        Assert.Empty(Feed(d, 19, 40, _ => 20));
        Assert.Equal(20, d.BaselineMs);

        // Seconds 40 to 51 run at 100 ms, five times the 20 ms baseline, with a peak of 150 at 45.
        // That gives Started at 40, Updated at the new peak, and Sustained at 50.
        var spike = Feed(d, 40, 52, s => s == 45 ? 150 : 100);
        Assert.Equal([EventPhase.Started, EventPhase.Updated, EventPhase.Sustained], spike.Select(c => c.Phase));
        Assert.Equal(T0.AddSeconds(40), spike[2].Event.StartUtc);   // sustained at 50 s, ten seconds in

        // Seconds 52 to 60 are nine quiet ticks with no change. The tenth, at 61, ends the spike,
        // with its end at the last spiking tick, 51, and its peak at 150.
        Assert.Empty(Feed(d, 52, 61, _ => 20));
        var end = Assert.Single(d.Process(Tick(61, 20)));
        Assert.Equal((EventPhase.Ended, T0.AddSeconds(51), 150.0), (end.Phase, end.Event.EndUtc, end.Event.PeakMs));

        // Three times 20 is 60, so 55 falls short.
        Assert.False(EventDetector.IsSpike(55, 20));                // under three times the baseline
        // 12 is at least three times 3, but it is under 40 ms.
        Assert.False(EventDetector.IsSpike(12, 3));                 // under the 40 ms floor
    }

    [Fact]
    public void Loss_opens_at_five_percent_backdated_and_closes_under_two_and_a_half()
    {
        var d = new EventDetector();
        // The loss is reported at tick 19 but backdated to the lost tick at 5.
        var opened = Feed(d, 0, 20, s => s == 5 ? null : 20);       // 1 lost in 20 results: 5 %
        var loss = Assert.Single(opened);
        Assert.Equal((LiveEventKind.Loss, EventPhase.Started, T0.AddSeconds(5)), (loss.Event.Kind, loss.Phase, loss.Event.StartUtc));

        var more = Feed(d, 20, 40, _ => 20);                        // 1 in 40: 2.5 %, still open
        Assert.Empty(more);
        var closed = Assert.Single(d.Process(Tick(40, 20)));        // 1 in 41
        Assert.Equal(EventPhase.Ended, closed.Phase);
    }

    [Fact]
    public void Two_lost_ticks_are_no_outage_and_a_lost_gateway_puts_it_at_the_router()
    {
        var d = new EventDetector();
        // Two lost ticks in a row raise nothing.
        Assert.Empty(Feed(d, 0, 2, _ => null));
        // One answered tick breaks the run of losses.
        Feed(d, 2, 3, _ => 20);
        // Ticks 3 to 5 lose both targets and raise exactly one Started, backdated to 3; it is put
        // at the router because the gateway was lost too.
        var outage = Enumerable.Range(3, 3).SelectMany(s => d.Process(Tick(s, null, null))).Single();
        Assert.Equal((EventPhase.Started, OutageScope.Router, T0.AddSeconds(3)), (outage.Phase, outage.Event.Scope, outage.Event.StartUtc));
    }

    /// <summary>
    /// Each event spans thirty seconds from its start.
    /// </summary>
    static EventChange Change(LiveEventKind kind, EventPhase phase, int second) =>
        new(new LiveEvent { Kind = kind, StartUtc = T0.AddSeconds(second), EndUtc = T0.AddSeconds(second + 30) }, phase);

    [Fact]
    public void Alerts_wait_out_the_start_and_quiet_hours_repeat_window_and_daily_cap()
    {
        using var dir = new TempDir();
        var now = T0;
        var path = dir.File("alerts-state.json");
        var policy = new AlertPolicy(path, () => now, u => u);
        // Quiet hours are counted in minutes from midnight, 1320 to 420, so they cross midnight.
        var s = new MonitorSettings { DailyAlertCap = 2, QuietEnabled = true, QuietFrom = 22 * 60, QuietTo = 7 * 60 };

        Assert.Null(policy.Decide(Change(LiveEventKind.Outage, EventPhase.Ended, 0), s, true));   // start-up grace
        // The grace does not hold anything back for later.
        Assert.Equal(0, policy.Pending);

        now = T0.AddMinutes(2);
        // Two minutes in, the grace has passed and the ended outage is shown.
        Assert.NotNull(policy.Decide(Change(LiveEventKind.Outage, EventPhase.Ended, 60), s, true));
        Assert.Null(policy.Decide(Change(LiveEventKind.Outage, EventPhase.Ended, 90), s, true));   // repeat window
        Assert.Null(policy.Decide(Change(LiveEventKind.Spike, EventPhase.Started, 90), s, true));  // not an alert phase
        var spike = policy.Decide(Change(LiveEventKind.Spike, EventPhase.Sustained, 100), s, true);
        Assert.Equal("Alert.WithOneOther", spike!.Body.Key);                                    // the held-back one folded in
        Assert.Null(policy.Decide(Change(LiveEventKind.Loss, EventPhase.Started, 110), s, true));   // daily cap of 2
        Assert.Equal(2, new AlertPolicy(path, () => now, u => u).ShownToday);                    // survives a restart

        // This is 23:00 on the same day.
        now = new DateTime(2026, 3, 10, 23, 0, 0, DateTimeKind.Utc);
        Assert.Null(policy.Decide(Change(LiveEventKind.Loss, EventPhase.Started, 0), s, true));    // quiet hours, and the cap
        now = new DateTime(2026, 3, 11, 23, 0, 0, DateTimeKind.Utc);
        Assert.Null(policy.Decide(Change(LiveEventKind.Loss, EventPhase.Started, 0), s, true));    // new day, still quiet
        Assert.Null(policy.Decide(Change(LiveEventKind.Loss, EventPhase.Started, 0), s, false));   // Windows refuses
        now = new DateTime(2026, 3, 11, 8, 0, 0, DateTimeKind.Utc);
        // At 08:00 the next day quiet hours are over and the daily count is fresh, so the alert
        // shows and folds in the ones held back, leaving none pending.
        var loss = policy.Decide(Change(LiveEventKind.Loss, EventPhase.Started, 0), s, true);
        Assert.Equal(("Alert.WithOthers", 0), (loss!.Body.Key, policy.Pending));
    }

    [Fact]
    public void Retention_keeps_minutes_and_events_for_at_least_seven_days()
    {
        using var dir = new TempDir();
        var now = T0;
        using var h = new HistoryStore(HistoryStore.DefaultPath(dir.Path), () => now) { RetentionDays = () => 3 };   // clamped to 7
        foreach (var day in new[] { 10, 5, 2 })
        {
            // Three batches are written at 10, 5 and 2 days before T0.
            var t = T0.AddDays(-day);
            for (var s = 0; s < 3; s++) h.Enqueue(new LiveTick(t.AddSeconds(s), [new("127.0.0.1", TargetRole.Public, 20)], null));
            h.RecordEvent(new LiveEvent { Kind = LiveEventKind.Spike, StartUtc = t, EndUtc = t.AddSeconds(2) });
        }
        h.Flush();                                                   // the first flush aggregates and maintains

        // The ten-day-old event is removed and the ones from 5 and 2 days back remain.
        Assert.Equal([T0.AddDays(-5), T0.AddDays(-2)], h.GetEvents(T0.AddDays(-30), T0).Select(e => e.StartUtc));
        Assert.Equal(T0.AddDays(-5), h.OldestDataUtc());
        // No series remains for ten days back.
        Assert.Empty(h.GetSeries(T0.AddDays(-10), T0.AddDays(-10).AddHours(1)));
        Assert.Equal(3, h.GetSeries(T0.AddDays(-5), T0.AddDays(-5).AddHours(1)).Sum(p => p.Sent));   // from the minute rows
    }
}
