using System.Collections.Concurrent;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// Per-application throughput, smoothed over a few seconds, with session totals and per-minute sums.
/// </summary>
public sealed class TrafficMeter : IDisposable
{
    /// <summary>
    /// Rates are the bytes seen in the last SmoothingSeconds, in bits, divided by this many
    /// seconds. For example, 300,000 bytes in the window reads as 800,000 bit/s.
    /// </summary>
    public const int SmoothingSeconds = 3;

    private readonly object _gate = new();
    private readonly Dictionary<string, State> _apps = new();                 // key → state
    private readonly Dictionary<string, (string Name, long Sent, long Recv)> _minute = new();
    private readonly ITrafficSource _source;
    private readonly ProcessCatalog _catalog;
    private readonly Func<DateTime> _clock;

    private DateTime _minuteStart;
    private DateTime _lastTick;
    private DateTime _catalogRead;
    private Timer? _timer;
    private TrafficSnapshot _last = new(DateTime.MinValue, Array.Empty<AppTraffic>(), false, 0);

    public TrafficMeter(ITrafficSource source, ProcessCatalog catalog, Func<DateTime>? clock = null)
    {
        _source = source;
        _catalog = catalog;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Lets the catalog learn processes the source reports, so later Resolve calls can name
        // them.
        _source.ProcessSeen += _catalog.Learn;
    }

    public event Action<TrafficSnapshot>? Updated;
    public event Action<IReadOnlyList<AppMinute>>? MinuteCompleted;

    public bool IsRunning => _source.IsRunning;
    public TrafficSnapshot Last { get { lock (_gate) return _last; } }

    public bool Start()
    {
        if (!_source.Start()) return false;
        _catalog.Refresh();
        // Minute windows start on a whole UTC minute. Floor always stamps the result as Utc, so
        // the clock is expected to return UTC.
        _minuteStart = Floor(_clock());
        _lastTick = _clock();
        // Exceptions are swallowed here because an exception escaping a timer callback ends the
        // process. The first tick comes one second after start.
        _timer = new Timer(_ => { try { Tick(); } catch { } }, null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        return true;
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        try { FlushMinute(force: true); } catch { }
        _source.Dispose();
    }

    /// <summary>
    /// Truncates to the minute, so 12:34:56.7 becomes 12:34:00.
    /// </summary>
    private static DateTime Floor(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);

    /// <summary>
    /// One tick-of-truth step. Public so tests drive the meter without a clock.
    /// Everything a user reads about traffic comes out of here.
    /// </summary>
    public TrafficSnapshot Tick()
    {
        var now = _clock();
        var buckets = _source.Drain();
        TrafficSnapshot snapshot;
        List<AppMinute>? completed = null;

        lock (_gate)
        {
            // Close any finished window BEFORE adding new data, so a minute is its own minute.
            if (Floor(now) > _minuteStart)
                completed = TakeMinute();

            // The catalog is refreshed when it does not recognise a process, and at least every ten seconds.
            if (buckets.Any(b => !_catalog.IsKnown(b.ProcessId)) ||
                now - _catalogRead >= TimeSpan.FromSeconds(10) || now < _catalogRead)
            {
                _catalog.Refresh();
                _catalogRead = now;
            }

            foreach (var b in buckets)
            {
                var app = _catalog.Resolve(b.ProcessId);
                // State is keyed by app key, so several pids that resolve to the same key share
                // one state and its totals.
                if (!_apps.TryGetValue(app.Key, out var s))
                    _apps[app.Key] = s = new State { App = app };
                else if (s.App.DisplayName.StartsWith("PID ") && !app.DisplayName.StartsWith("PID "))
                    s.App = app;                        // a name we did not have before we have now

                s.SessionSent += b.Sent;
                s.SessionRecv += b.Received;
                s.Recent.Enqueue((now, b.Sent, b.Received));
                s.LastSeen = now;

                // A missing key gives the default tuple, so the sums start at zero. The name is
                // always the most recently resolved one.
                _minute.TryGetValue(app.Key, out var m);
                _minute[app.Key] = (app.DisplayName, m.Sent + b.Sent, m.Recv + b.Received);
            }

            // One pass over the catalog instead of one per pid per state.
            var live = new HashSet<string>(_catalog.LivePids.Select(p => _catalog.Resolve(p).Key));

            var apps = new List<AppTraffic>(_apps.Count);
            foreach (var s in _apps.Values)
            {
                // Entries SmoothingSeconds old or more are dropped, so the window holds that many seconds.
                while (s.Recent.Count > 0 && now - s.Recent.Peek().At >= TimeSpan.FromSeconds(SmoothingSeconds))
                    s.Recent.Dequeue();
                // Divide by the whole window every time, never by the span we happen to hold.
                const double window = SmoothingSeconds;
                var sent = s.Recent.Sum(r => r.Sent);
                var recv = s.Recent.Sum(r => r.Recv);

                // Only Process apps can be marked dead: silent for over 30 seconds and no live pid
                // resolves to the key. Dead states stay in _apps and are still reported, with the
                // flag set.
                var dead = s.App.Kind == AppKind.Program && now - s.LastSeen > TimeSpan.FromSeconds(30)
                           && !live.Contains(s.App.Key);
                // An app that has just started reads low until the window fills. One second of
                // 300,000 bytes still divides by 3.
                apps.Add(new AppTraffic(s.App, sent * 8d / window, recv * 8d / window,
                                        s.SessionSent, s.SessionRecv, dead));
            }

            // The snapshot is built under the lock, but events are raised after it is released.
            snapshot = _last = new TrafficSnapshot(now, apps, _source.IsRunning, _source.EventsLost);
            _lastTick = now;
        }

        // MinuteCompleted always fires before Updated for the same tick. A handler that throws
        // does not stop the other handler or the tick.
        if (completed is { Count: > 0 })
            try { MinuteCompleted?.Invoke(completed); } catch { }
        try { Updated?.Invoke(snapshot); } catch { }
        return snapshot;
    }

    private List<AppMinute> TakeMinute()
    {
        // Apps with zero traffic in the minute are left out. An empty result raises no event.
        var done = _minute.Where(kv => kv.Value.Sent + kv.Value.Recv > 0)
            .Select(kv => new AppMinute(_minuteStart, kv.Key, kv.Value.Name, kv.Value.Sent, kv.Value.Recv))
            .ToList();
        _minute.Clear();
        // The next window starts from the current clock, floored, rather than from the tick's now.
        _minuteStart = Floor(_clock());
        return done;
    }

    public void FlushMinute(bool force)
    {
        List<AppMinute> done;
        lock (_gate) done = TakeMinute();
        // The event is raised outside the lock. Handler exceptions propagate to the caller here,
        // unlike in Tick.
        if (done.Count > 0) MinuteCompleted?.Invoke(done);
    }

    public void ResetSession()
    {
        // Only the session totals are reset. The smoothing window and minute sums carry on.
        lock (_gate) foreach (var s in _apps.Values) { s.SessionSent = 0; s.SessionRecv = 0; }
    }

    public void Dispose() => Stop();

    private sealed class State
    {
        public AppIdentity App = null!;
        public long SessionSent, SessionRecv;
        public DateTime LastSeen;
        public readonly Queue<(DateTime At, long Sent, long Recv)> Recent = new();
    }
}
