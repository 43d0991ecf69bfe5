using System.Net;

namespace PelbeVan.Core.Live;

/// <summary>
/// The continuous monitor: each tick pings the gateway and the public targets, turns the
/// results into events through <see cref="EventDetector"/> and hands ticks and events to
/// <see cref="HistoryStore"/>. It is also the store's periodic flusher, paused or not, so the
/// minutes other writers buffer reach the disk.
/// Events are raised on a thread-pool thread; callers marshal to their UI thread.
/// </summary>
public sealed class LiveMonitor : IDisposable
{
    /// <summary>Ticks kept in memory: 15 minutes at the fast cadence.</summary>
    public const int RecentCapacity = 900;
    public const int PingTimeoutMs = 1000;
    public static readonly TimeSpan FastCadence = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan IdleCadence = TimeSpan.FromSeconds(2);
    /// <summary>Ticks after a network change or a resume are marked settling for this long.</summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    private readonly IPinger _pinger;
    private readonly INetworkState _network;
    private readonly HistoryStore _history;
    private readonly Func<DateTime> _clock;
    private readonly EventDetector _detector = new();
    private readonly Queue<LiveTick> _recent = new();
    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private MonitorSettings _settings;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private DateTime _settleUntil;
    private DateTime _lastFlush;
    private bool _liveView, _gameMode, _disposed;

    public LiveMonitor(IPinger pinger, INetworkState network, HistoryStore history, MonitorSettings settings,
        Func<DateTime>? clock = null)
    {
        _pinger = pinger;
        _network = network;
        _history = history;
        _settings = settings;
        _clock = clock ?? (() => DateTime.UtcNow);
        if (!settings.Enabled) Pause = PauseReason.Disabled;
    }

    public event Action<LiveTick>? TickProduced;
    public event Action? StateChanged;
    public event Action<EventChange>? EventChanged;

    public MonitorState State { get; private set; } = MonitorState.Stopped;
    public PauseReason Pause { get; private set; }

    /// <summary>Seconds between ticks: fast while the live view is shown or a game asks for it.</summary>
    public TimeSpan Cadence => _liveView || _gameMode ? FastCadence : IdleCadence;

    /// <summary>A copy of the recent ticks, oldest first.</summary>
    public IReadOnlyList<LiveTick> Recent() { lock (_gate) return _recent.ToList(); }

    public void Start()
    {
        bool changed;
        lock (_gate)
        {
            if (_loop is not null || _disposed) return;
            _cts = new CancellationTokenSource();
            _lastFlush = _clock();
            _network.Changed += OnNetworkChanged;
            changed = SetState(Pause != PauseReason.None ? MonitorState.Paused : MonitorState.Running);
            var ct = _cts.Token;
            _loop = Task.Run(() => RunAsync(ct));
        }
        if (changed) RaiseStateChanged();
    }

    /// <summary>Sets or clears one pause reason. Pausing closes the open events and flushes.</summary>
    public void SetPaused(PauseReason reason, bool on)
    {
        bool paused, resumed, changed;
        lock (_gate)
        {
            var before = Pause;
            Pause = on ? Pause | reason : Pause & ~reason;
            paused = before == PauseReason.None && Pause != PauseReason.None;
            resumed = before != PauseReason.None && Pause == PauseReason.None;
            // The network may have moved while paused (sleep), so the first ticks settle.
            if (resumed) _settleUntil = _clock() + SettleTime;
            changed = before != Pause;
            if (State != MonitorState.Stopped)
                changed |= SetState(Pause != PauseReason.None ? MonitorState.Paused
                    : resumed ? MonitorState.Settling : State);
        }
        if (changed) RaiseStateChanged();
        if (paused) CloseAndFlush();
        if (resumed) Wake();
    }

    public void ApplySettings(MonitorSettings s)
    {
        lock (_gate) _settings = s;
        SetPaused(PauseReason.Disabled, !s.Enabled);
    }

    public void SetLiveView(bool visible) { _liveView = visible; Wake(); }

    public void SetGameMode(bool on) { _gameMode = on; Wake(); }

    /// <summary>
    /// One tick: pings, records and raises. Null while paused. Public so tests drive the
    /// monitor without its timer.
    /// </summary>
    public async Task<LiveTick?> TickAsync(CancellationToken ct = default)
    {
        MonitorSettings settings;
        lock (_gate)
        {
            if (Pause != PauseReason.None) return null;
            settings = _settings;
        }

        var now = _clock();
        var flags = TickFlags.None;
        string? gateway = null;
        var results = new List<ProbeResult>();
        if (!_network.IsConnected())
        {
            // Nothing can be measured, so the tick carries no results.
            flags = TickFlags.NoNetwork;
        }
        else
        {
            gateway = _network.DefaultGateway();
            var probes = new List<(string Address, TargetRole Role, Task<double?> Rtt)>();
            if (gateway is not null && IPAddress.TryParse(gateway, out var gw))
                probes.Add((gateway, TargetRole.Gateway, _pinger.PingAsync(gw, PingTimeoutMs, ct)));
            foreach (var t in settings.Targets)
                if (IPAddress.TryParse(t, out var ip))
                    probes.Add((t, TargetRole.Public, _pinger.PingAsync(ip, PingTimeoutMs, ct)));
            await Task.WhenAll(probes.Select(p => p.Rtt)).ConfigureAwait(false);
            results.AddRange(probes.Select(p => new ProbeResult(p.Address, p.Role, p.Rtt.Result)));
            if (now < _settleUntil) flags = TickFlags.Settling;
        }

        var tick = new LiveTick(now, results, gateway, flags);
        IReadOnlyList<EventChange> changes;
        bool changed;
        lock (_gate)
        {
            // A pause that came while the pings were out drops this tick.
            if (Pause != PauseReason.None) return null;
            _recent.Enqueue(tick);
            while (_recent.Count > RecentCapacity) _recent.Dequeue();
            _history.Enqueue(tick);
            changes = _detector.Process(tick);
            foreach (var c in changes) _history.RecordEvent(c.Event);
            changed = SetState(flags switch
            {
                TickFlags.NoNetwork => MonitorState.NoNetwork,
                TickFlags.Settling => MonitorState.Settling,
                _ => MonitorState.Running,
            });
        }
        if (changed) RaiseStateChanged();
        foreach (var c in changes)
            try { EventChanged?.Invoke(c); } catch { }
        try { TickProduced?.Invoke(tick); } catch { }
        return tick;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            try { await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* one failed tick must not end the monitor */ }

            // Flushed on its own schedule, paused or not.
            var now = _clock();
            if (now - _lastFlush >= FlushInterval || now < _lastFlush)
            {
                _lastFlush = now;
                try { _history.Flush(); } catch { }
            }

            var wait = Cadence - (DateTime.UtcNow - started);
            try { if (wait > TimeSpan.Zero) await _wake.WaitAsync(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void OnNetworkChanged()
    {
        lock (_gate) _settleUntil = _clock() + SettleTime;
        Wake();
    }

    private void Wake()
    {
        try { if (_wake.CurrentCount == 0) _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Closes what is open, so the log keeps the events in flight, and writes it all.</summary>
    private void CloseAndFlush()
    {
        IReadOnlyList<EventChange> changes;
        lock (_gate)
        {
            changes = _detector.CloseAll();
            foreach (var c in changes) _history.RecordEvent(c.Event);
        }
        foreach (var c in changes)
            try { EventChanged?.Invoke(c); } catch { }
        try { _history.Flush(); } catch { }
    }

    /// <summary>Caller holds _gate and raises StateChanged after releasing it when this returns true.</summary>
    private bool SetState(MonitorState s)
    {
        if (State == s) return false;
        State = s;
        return true;
    }

    private void RaiseStateChanged()
    {
        try { StateChanged?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        Task? loop;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            loop = _loop;
            _cts?.Cancel();
            _network.Changed -= OnNetworkChanged;
        }
        try { loop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        CloseAndFlush();
        bool changed;
        lock (_gate) changed = SetState(MonitorState.Stopped);
        if (changed) RaiseStateChanged();
        _cts?.Dispose();
    }
}
