/*
 * Drives LiveMonitor over a scripted pinger, a scripted network state and a hand-moved clock, with
 * a real HistoryStore in a temporary folder. Rig.Ticks awaits one tick per simulated second, so
 * tick n runs at T0 plus n seconds. The tests silence the public target, pause, cut the network,
 * or let Start run its own loop. They then read back the events, series and stats from the history
 * and from the monitor's own state.
 */
using PelbeVan.Core.Live;

namespace PelbeVan.Core.Tests.Live;

public class LiveMonitorTests
{
    static readonly DateTime T0 = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>The monitor as AppServices builds it, over fakes, with one public target on 127.0.0.1.</summary>
    sealed class Rig : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly TestClock Clock = new(T0);
        public readonly FakePinger Pinger = new();
        public readonly FakeNetwork Network = new();
        public readonly HistoryStore History;
        public readonly LiveMonitor Monitor;
        public readonly List<EventChange> Changes = [];

        public Rig()
        {
            // Settings load from an empty folder, then the target list is set to the one public
            // address.
            var settings = MonitorSettings.Load(Dir.Path);
            settings.Targets = ["127.0.0.1"];
            // Retention is read through a delegate over the same settings object, so later changes
            // to the settings reach the store.
            History = new HistoryStore(HistoryStore.DefaultPath(Dir.Path), Clock.Read) { RetentionDays = () => settings.RetentionDays };
            Monitor = new LiveMonitor(Pinger, Network, History, settings, Clock.Read);
            Monitor.EventChanged += Changes.Add;
        }

        public async Task Ticks(int n)
        {
            // The clock moves after each tick, so the next tick is stamped one second later.
            for (var i = 0; i < n; i++) { await Monitor.TickAsync(); Clock.Now += TimeSpan.FromSeconds(1); }
        }

        /// <summary>
        /// The monitor is disposed before the history it writes to.
        /// </summary>
        public void Dispose() { Monitor.Dispose(); History.Dispose(); Dir.Dispose(); }
    }

    [Fact]
    public async Task A_silent_spell_is_an_outage_stored_with_start_and_end_and_the_series_reads_back()
    {
        using var r = new Rig();
        // Ticks 0 to 9 are answered, 10 to 14 are silent, and 15 to 19 are answered again.
        await r.Ticks(10);
        r.Pinger.Silent.Add("127.0.0.1");
        await r.Ticks(5);
        r.Pinger.Silent.Clear();
        await r.Ticks(5);
        r.History.Flush();

        var outage = Assert.Single(r.History.GetEvents(T0, r.Clock.Now), e => e.Kind == LiveEventKind.Outage);
        // The outage starts at the first silent tick and ends at the first tick answered after it,
        // 15.
        Assert.Equal(T0.AddSeconds(10), outage.StartUtc);
        Assert.Equal(T0.AddSeconds(15), outage.EndUtc);
        Assert.Equal(OutageScope.BeyondRouter, outage.Scope);   // the gateway kept answering
        Assert.Equal([EventPhase.Started, EventPhase.Ended], r.Changes.Where(c => c.Event.Id == outage.Id).Select(c => c.Phase));

        // Twenty points over twenty seconds give one point per tick; point 12 falls inside the
        // silent span and point 16 after it.
        var series = r.History.GetSeries(T0, r.Clock.Now, maxPoints: 20);
        Assert.Equal(20, series.Count);
        Assert.Equal(20, series[0].PublicMs);
        Assert.Equal(20, series[0].GatewayMs);
        Assert.Equal(100, series[12].LossPct);
        Assert.Null(series[12].PublicMs);
        Assert.Equal(0, series[16].LossPct);
        // Recent holds all twenty ticks.
        Assert.Equal(20, r.Monitor.Recent().Count);
    }

    [Fact]
    public async Task Pausing_closes_open_events_and_stops_ticks_and_a_resume_settles()
    {
        using var r = new Rig();
        var produced = 0;
        r.Monitor.TickProduced += _ => produced++;
        r.Pinger.Silent.Add("127.0.0.1");
        // Four silent ticks at seconds 0 to 3 are enough to start an outage.
        await r.Ticks(4);
        Assert.Contains(r.Changes, c => c.Event.Kind == LiveEventKind.Outage && c.Phase == EventPhase.Started);

        r.Monitor.SetPaused(PauseReason.User, true);
        Assert.Equal(PauseReason.User, r.Monitor.Pause);
        // Pausing writes out the pending ticks and stores the open outage, ended at the last tick,
        // T0 plus 3 s.
        Assert.Equal(0, r.History.PendingTicks);
        var stored = Assert.Single(r.History.GetEvents(T0, r.Clock.Now));
        Assert.Equal(T0.AddSeconds(3), stored.EndUtc);

        var calls = r.Pinger.Calls;
        // A paused tick returns null, sends no pings and raises no TickProduced, so the count
        // stays at 4.
        Assert.Null(await r.Monitor.TickAsync());
        Assert.Equal(calls, r.Pinger.Calls);
        Assert.Equal(4, produced);

        r.Monitor.SetPaused(PauseReason.User, false);
        var tick = await r.Monitor.TickAsync();
        // The first tick after a resume is marked as settling.
        Assert.True(tick!.IsSettling);
    }

    [Fact]
    public async Task Without_a_network_a_tick_has_no_results()
    {
        using var r = new Rig();
        r.Network.Connected = false;
        var tick = await r.Monitor.TickAsync();
        // Without a network the tick carries no results and no ping is sent.
        Assert.Empty(tick!.Results);
        Assert.True(tick.IsNoNetwork);
        Assert.Equal(MonitorState.NoNetwork, r.Monitor.State);
        Assert.Equal(0, r.Pinger.Calls);
    }

    [Fact]
    public async Task Start_ticks_on_its_own_and_dispose_writes_what_is_pending()
    {
        using var r = new Rig();
        // Continuations run asynchronously, so the monitor's loop does not go on inside the
        // awaiting test.
        var first = new TaskCompletionSource<LiveTick>(TaskCreationOptions.RunContinuationsAsynchronously);
        r.Monitor.TickProduced += t => first.TrySetResult(t);
        r.Monitor.Start();
        // This waits on real time, for up to ten seconds.
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        r.Monitor.Dispose();
        Assert.Equal(MonitorState.Stopped, r.Monitor.State);
        Assert.Equal(0, r.History.PendingTicks);
        // The test clock never moves here, so the stats from the loop's ticks fall inside the
        // first minute.
        Assert.Contains(r.History.GetTargetStats(T0, T0.AddMinutes(1)), s => s.Role == TargetRole.Public && s.Sent > 0);
    }
}
