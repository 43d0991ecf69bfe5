using PelbeVan.Core.Live;
using PelbeVan.Core.Traffic;
using PelbeVan.Core.Tests.Live;

namespace PelbeVan.Core.Tests.Traffic;

public class TrafficTests
{
    sealed class FakeSource : ITrafficSource
    {
        public readonly Queue<ProcessBytes[]> Batches = new();
        public bool IsRunning => true;
        public long EventsLost => 0;
        public event Action<int>? ProcessSeen { add { } remove { } }
        public bool Start() => true;
        public IReadOnlyList<ProcessBytes> Drain() => Batches.Count > 0 ? Batches.Dequeue() : [];
        public void Dispose() { }
    }

    sealed class FakeDirectory : IProcessDirectory
    {
        public readonly List<ProcessEntry> Running =
        [
            new(100, "game", "/games/game.exe"),
            new(200, "svchost", "/windows/system32/svchost.exe"),
        ];
        public IReadOnlyList<ProcessEntry> Snapshot() => Running.ToList();
        public IReadOnlyDictionary<int, IReadOnlyList<string>> Services() =>
            new Dictionary<int, IReadOnlyList<string>> { [200] = ["Windows Update"] };
        public string? FileDescription(string imagePath) => imagePath.EndsWith("game.exe") ? "Some Game" : null;
        public ProcessEntry? Lookup(int pid) => Running.FirstOrDefault(p => p.Pid == pid);
    }

    [Fact]
    public void Source_bytes_become_per_app_rates_and_minute_rows_in_history()
    {
        using var dir = new TempDir();
        var clock = new TestClock(new DateTime(2026, 3, 10, 12, 0, 10, DateTimeKind.Utc));
        using var history = new HistoryStore(HistoryStore.DefaultPath(dir.Path), clock.Read);
        var source = new FakeSource();
        var processes = new FakeDirectory();
        // Joined as AppServices joins them.
        using var meter = new TrafficMeter(source, new ProcessCatalog(processes, clock.Read), clock.Read);
        meter.MinuteCompleted += history.RecordAppMinutes;

        source.Batches.Enqueue([new(100, 3000, 6000), new(200, 300, 0)]);
        var snap = meter.Tick();
        var game = Assert.Single(snap.Apps, a => a.App.Key == "game.exe");
        Assert.Equal("Some Game", game.App.DisplayName);
        Assert.Equal(8000, game.SendBps);          // 3000 bytes over the 3 s window, in bits
        Assert.Equal(16000, game.RecvBps);
        var svc = Assert.Single(snap.Apps, a => a.App.Kind == AppKind.Service);
        Assert.Equal("Windows Update", svc.App.DisplayName);
        Assert.Equal(8800, snap.TotalSendBps);

        clock.Now = clock.Now.AddMinutes(1);
        source.Batches.Enqueue([new(100, 1000, 0)]);
        meter.Tick();
        history.Flush();
        var top = history.GetTopApps(new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc), clock.Now.AddMinutes(1));
        Assert.Equal(("game.exe", "Some Game", 3000L, 6000L), top[0]);   // the second minute is still open
        Assert.Equal(2, top.Count);
    }

    [Fact]
    public void A_steady_rate_reads_the_same_once_the_window_is_full()
    {
        var clock = new TestClock(new DateTime(2026, 3, 10, 12, 0, 10, DateTimeKind.Utc));
        var source = new FakeSource();
        using var meter = new TrafficMeter(source, new ProcessCatalog(new FakeDirectory(), clock.Read), clock.Read);
        TrafficSnapshot snap = null!;
        for (var i = 0; i < 5; i++)
        {
            clock.Now = clock.Now.AddSeconds(1);
            source.Batches.Enqueue([new(100, 0, 200_000)]);
            snap = meter.Tick();
        }
        Assert.Equal(1_600_000, Assert.Single(snap.Apps).RecvBps);   // 200,000 B/s, not four seconds over three
    }

    [Fact]
    public void A_program_gone_for_over_30_seconds_reads_as_exited_and_leaves_the_totals()
    {
        var clock = new TestClock(new DateTime(2026, 3, 10, 12, 0, 10, DateTimeKind.Utc));
        var source = new FakeSource();
        var processes = new FakeDirectory();
        using var meter = new TrafficMeter(source, new ProcessCatalog(processes, clock.Read), clock.Read);
        source.Batches.Enqueue([new(100, 3000, 0)]);
        meter.Tick();

        processes.Running.RemoveAll(p => p.Pid == 100);
        clock.Now = clock.Now.AddSeconds(31);
        var snap = meter.Tick();
        Assert.True(Assert.Single(snap.Apps).Exited);
        Assert.Equal(0, snap.TotalSendBps);
    }

    sealed class FakeCounters : IAdapterCounters
    {
        public long Sent, Received;
        public IReadOnlyList<AdapterCounters> Read() => [new("{eth}", "Ethernet", Sent, Received)];
    }

    [Fact]
    public void Data_used_today_and_this_period_against_the_quota_and_reset_day()
    {
        using var dir = new TempDir();
        var settings = new MonitorSettings { DataResetDay = 15, DataQuotaGb = 7 };
        var now = new DateTime(2026, 2, 14, 10, 0, 0);
        using var history = new HistoryStore(HistoryStore.DefaultPath(dir.Path), () => now);
        var counters = new FakeCounters();
        var meter = new DataUsageMeter(counters, history, () => now);

        meter.Sample();                                             // primes the baseline only
        counters.Received += 500_000_000; meter.Sample();           // 14 Feb: before the period
        now = new DateTime(2026, 2, 20, 10, 0, 0);
        counters.Received += 2_000_000_000; meter.Sample();
        now = new DateTime(2026, 3, 3, 10, 0, 0);
        counters.Sent += 1_000_000_000; counters.Received += 1_000_000_000; meter.Sample();
        counters.Sent = 500_000_000; counters.Received = 1_500_000_000; meter.Sample();   // counters reset: the new values count whole
        history.Flush();

        var sum = meter.Summarize(settings.DataResetDay);
        Assert.Equal(new DateTime(2026, 2, 15), sum.PeriodStart);
        Assert.Equal(1_500_000_000, sum.TodaySent);
        Assert.Equal(2_500_000_000, sum.TodayReceived);
        Assert.Equal(6_000_000_000, sum.PeriodTotal);
        Assert.Equal(("Ethernet", 1_500_000_000L, 4_500_000_000L), Assert.Single(sum.PeriodByAdapter));

        Assert.Equal(80, DataUsageMeter.QuotaLevel(sum.PeriodTotal, settings.DataQuotaGb, 0));
        Assert.Equal(0, DataUsageMeter.QuotaLevel(sum.PeriodTotal, settings.DataQuotaGb, 80));
        Assert.Equal(100, DataUsageMeter.QuotaLevel(7_000_000_000, settings.DataQuotaGb, 0));
    }
}
