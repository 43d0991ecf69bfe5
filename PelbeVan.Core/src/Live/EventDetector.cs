namespace PelbeVan.Core.Live;

/// <summary>
/// Turns a stream of ticks into open and closed events.
///
/// Settling ticks close what is open and reset the windows, so calibration cannot
/// manufacture events.
/// Ticks are judged by their own timestamp, so the detector works the same against
/// synthetic streams in tests as against a wall clock.
/// </summary>
public sealed class EventDetector
{
    readonly Queue<(DateTime T, double Ms)> _baseline = new();
    readonly Queue<LiveTick> _lossWindow = new();
    /// <summary>
    /// Lost ticks seen before an outage opens; the first one becomes the outage start.
    /// </summary>
    readonly List<LiveTick> _lostStreak = new();

    LiveEvent? _outage;
    int _outageTicks, _outageGatewayLost, _outageGatewayMeasured, _outageNoNetwork;

    LiveEvent? _spike;
    DateTime _lastSpikeTick;
    bool _spikeSustainedSent;

    LiveEvent? _loss;

    string? _lastGateway;
    DateTime _lastTick;

    public LiveEvent? CurrentOutage => _outage;
    public LiveEvent? CurrentSpike => _spike;
    public LiveEvent? CurrentLoss => _loss;

    /// <summary>Baseline in ms: the median of the public round-trip times over the
    /// trailing window; null until 20 samples are in.</summary>
    public double? BaselineMs =>
        _baseline.Count < 20 ? null : Median(_baseline.Select(b => b.Ms));

    public IReadOnlyList<EventChange> Process(LiveTick tick)
    {
        var changes = new List<EventChange>();
        // Set even for settling ticks, so CloseAll() closes at the latest tick seen.
        _lastTick = tick.TimeUtc;

        var gw = tick.Gateway;
        if (gw is { Length: > 0 })
        {
            // The first gateway seen only sets the reference; ticks without a gateway keep the
            // last one. A change is reported as Started and Ended of one zero-length event, and
            // also on a settling tick.
            if (_lastGateway is not null && !string.Equals(_lastGateway, gw, StringComparison.OrdinalIgnoreCase))
            {
                var change = new LiveEvent
                {
                    Kind = LiveEventKind.GatewayChange,
                    StartUtc = tick.TimeUtc,
                    EndUtc = tick.TimeUtc,
                    Detail = $"{_lastGateway} → {gw}",
                };
                changes.Add(new EventChange(change, EventPhase.Started));
                changes.Add(new EventChange(change, EventPhase.Ended));
            }
            _lastGateway = gw;
        }

        // Clearing the baseline means BaselineMs stays null, and no spikes open, until 20 new
        // samples arrive.
        if (tick.IsSettling)
        {
            CloseAll(tick.TimeUtc, changes);
            _baseline.Clear();
            _lossWindow.Clear();
            _lostStreak.Clear();
            return changes;
        }

        DetectOutage(tick, changes);
        // The baseline is only paused here, not cleared, so spike judgment resumes right after the
        // outage.
        if (_outage is not null)
        {
            // Nothing reaches the outside: the other detectors have nothing to say, and
            // feeding them would corrupt their baselines with the outage's own latency.
            EndSpike(tick.TimeUtc, changes);
            EndLoss(tick.TimeUtc, changes);
            _lossWindow.Clear();
            return changes;
        }

        DetectSpike(tick, changes);

        // A tick with no network measured nothing, so it says nothing about link loss.
        if (!tick.IsNoNetwork)
            DetectLoss(tick, changes);

        return changes;
    }

    /// <summary>
    /// Closes whatever is open, for monitor shutdown: the log otherwise loses the events
    /// in flight exactly when a user pauses the monitor to ask why the network died.
    /// </summary>
    public IReadOnlyList<EventChange> CloseAll()
    {
        var c = new List<EventChange>();
        // default means no tick was ever processed, so nothing can be open.
        if (_lastTick != default) CloseAll(_lastTick, c);
        _lostStreak.Clear();
        return c;
    }

    void CloseAll(DateTime at, List<EventChange> changes)
    {
        if (_outage is not null)
        {
            // Scope is recomputed over every tick counted during the outage, so it can differ from
            // the one reported at start.
            var o = _outage with { EndUtc = at, Scope = OutageScopeNow() };
            _outage = null;
            changes.Add(new EventChange(o, EventPhase.Ended));
        }
        EndSpike(at, changes);
        EndLoss(at, changes);
    }

    void DetectOutage(LiveTick tick, List<EventChange> changes)
    {
        var lost = tick.IsNoNetwork || tick.AllPublicLost;
        if (lost)
        {
            // No single lost tick is an outage: three in a row open one.
            if (_outage is null)
            {
                _lostStreak.Add(tick);
                if (_lostStreak.Count >= 3)
                {
                    // Counters restart and the streak's three ticks are counted retroactively, so
                    // scope covers the outage from its first lost tick.
                    _outageTicks = _outageGatewayLost = _outageGatewayMeasured = _outageNoNetwork = 0;
                    foreach (var t in _lostStreak) CountOutageTick(t);
                    _outage = new LiveEvent { Kind = LiveEventKind.Outage, StartUtc = _lostStreak[0].TimeUtc };
                    _outage = _outage with { Scope = OutageScopeNow() };
                    _lostStreak.Clear();
                    changes.Add(new EventChange(_outage, EventPhase.Started));
                }
            }
            else
            {
                CountOutageTick(tick);
            }
            return;
        }

        // Any tick with some public reply breaks the streak and ends an open outage at this tick's
        // time.
        _lostStreak.Clear();
        if (_outage is not null)
        {
            var o = _outage with { EndUtc = tick.TimeUtc, Scope = OutageScopeNow() };
            _outage = null;
            changes.Add(new EventChange(o, EventPhase.Ended));
        }
    }

    void CountOutageTick(LiveTick t)
    {
        _outageTicks++;
        if (t.IsNoNetwork) _outageNoNetwork++;

        // Where the loss is: the router (our side) or beyond it.
        if (t.GatewayResult is { } gw)
        {
            _outageGatewayMeasured++;
            if (gw.RttMs is null) _outageGatewayLost++;
        }
    }

    /// <summary>
    /// Where the outage lies, judged from the ticks counted so far. Ticks with no gateway
    /// measured leave the gateway vote out.
    /// </summary>
    OutageScope OutageScopeNow()
    {
        // Link needs a strict majority: 2 no-network ticks of 3 give 4 > 3. For the gateway, a tie
        // goes beyond the router: 1 lost of 2 gives 2 <= 2.
        if (_outageTicks > 0 && _outageNoNetwork * 2 > _outageTicks)
            return OutageScope.Link;
        if (_outageGatewayMeasured == 0) return OutageScope.Unknown;
        return _outageGatewayLost * 2 <= _outageGatewayMeasured
            ? OutageScope.BeyondRouter
            : OutageScope.Router;
    }

    void DetectSpike(LiveTick tick, List<EventChange> changes)
    {
        // Samples older than BaselineWindow relative to this tick are dropped before the baseline
        // is read.
        while (_baseline.Count > 0 && tick.TimeUtc - _baseline.Peek().T > LiveThresholds.BaselineWindow)
            _baseline.Dequeue();

        var rtt = tick.BestPublicMs;
        var baseline = BaselineMs;
        // No public round trip or no baseline yet means no spike, and an open spike can then end
        // by quiet time.
        var spikeNow = rtt is { } r && baseline is { } b && IsSpike(r, b);

        if (spikeNow)
        {
            _lastSpikeTick = tick.TimeUtc;
            if (_spike is null)
            {
                _spike = new LiveEvent { Kind = LiveEventKind.Spike, StartUtc = tick.TimeUtc, PeakMs = rtt, BaselineMs = Math.Round(baseline.Value, 1) };
                _spikeSustainedSent = false;
                changes.Add(new EventChange(_spike, EventPhase.Started));
            }
            else if (rtt > _spike.PeakMs)
            {
                _spike = _spike with { PeakMs = rtt };
                changes.Add(new EventChange(_spike, EventPhase.Updated));
            }

            // Sent at most once per spike, on the first spiking tick at least SustainedSpike after
            // its start; shorter spikes never send it, and only Sustained spikes can become
            // alerts.
            if (!_spikeSustainedSent && tick.TimeUtc - _spike.StartUtc >= LiveThresholds.SustainedSpike)
            {
                _spikeSustainedSent = true;
                changes.Add(new EventChange(_spike, EventPhase.Sustained));
            }
        }
        else if (_spike is not null && tick.TimeUtc - _lastSpikeTick >= LiveThresholds.SpikeEndQuiet)
        {
            // The spike ends at its last spiking tick, not at the tick that noticed the quiet.
            EndSpike(_lastSpikeTick, changes);
        }

        // An ongoing spike must not raise the baseline it is judged against.
        if (rtt is { } fed && !spikeNow)
            _baseline.Enqueue((tick.TimeUtc, fed));
    }

    /// <summary>
    /// The spike rule: the ratio keeps a busy day's raised baseline readable as a
    /// spike, and the absolute floor keeps jitter on a quiet one out of the spike stream.
    /// </summary>
    public static bool IsSpike(double rttMs, double baselineMs) =>
        rttMs >= baselineMs * 3
        && rttMs - baselineMs >= 40;

    void EndSpike(DateTime at, List<EventChange> changes)
    {
        if (_spike is null) return;
        // The spike ends at its last spiking tick, kept between its start and the close time.
        var end = _lastSpikeTick < _spike.StartUtc ? _spike.StartUtc : _lastSpikeTick > at ? at : _lastSpikeTick;
        var closed = _spike with { EndUtc = end };
        _spike = null;
        changes.Add(new EventChange(closed, EventPhase.Ended));
    }

    void DetectLoss(LiveTick tick, List<EventChange> changes)
    {
        _lossWindow.Enqueue(tick);
        while (_lossWindow.Count > 0 && tick.TimeUtc - _lossWindow.Peek().TimeUtc > LiveThresholds.LossWindow)
            _lossWindow.Dequeue();

        var perTarget = _lossWindow
            .SelectMany(t => t.Public)
            .GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
            .Select(g => (total: g.Count(), lost: g.Count(r => r.RttMs is null)))
            .ToList();

        // Every target needs at least 10 results in the window; one sparse target postpones
        // judgment for all.
        if (perTarget.Count == 0 || perTarget.Any(p => p.total < 10)) return;

        // The link is judged by its best public target: one bad target alone is not
        // link loss.
        var lossPct = perTarget.Min(p => 100.0 * p.lost / p.total);

        // Opens at 5 % and closes below 2.5 %, so a rate hovering near 5 % does not flap. Start is
        // backdated to the oldest windowed tick with any lost public reply.
        if (_loss is null && lossPct >= 5)
        {
            var first = _lossWindow.FirstOrDefault(t => t.Public.Any(r => r.RttMs is null));
            _loss = new LiveEvent { Kind = LiveEventKind.Loss, StartUtc = first?.TimeUtc ?? tick.TimeUtc, LossPct = Math.Round(lossPct, 1) };
            changes.Add(new EventChange(_loss, EventPhase.Started));
        }
        else if (_loss is not null)
        {
            if (lossPct < 2.5)
            {
                EndLoss(tick.TimeUtc, changes);
            }
            else if (lossPct > _loss.LossPct)
            {
                // Within one event LossPct only rises; Updated is sent only on an increase.
                _loss = _loss with { LossPct = Math.Round(lossPct, 1) };
                changes.Add(new EventChange(_loss, EventPhase.Updated));
            }
        }
    }

    void EndLoss(DateTime at, List<EventChange> changes)
    {
        if (_loss is null) return;
        // End is kept no earlier than start.
        var closed = _loss with { EndUtc = at < _loss.StartUtc ? _loss.StartUtc : at };
        _loss = null;
        changes.Add(new EventChange(closed, EventPhase.Ended));
    }

    public static double Median(IEnumerable<double> values)
    {
        var a = values.OrderBy(v => v).ToArray();
        // Empty input gives 0; an even count averages the two middle values.
        return a.Length == 0 ? 0 : a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }

    /// <summary>Nearest-rank percentile.</summary>
    public static double Percentile(IEnumerable<double> values, double p)
    {
        var a = values.OrderBy(v => v).ToArray();
        if (a.Length == 0) return 0;
        // E.g. p = 90 over 10 values gives rank 9, a[8]; p = 0 gives rank 0, clamped to a[0].
        int rank = (int)Math.Ceiling(p / 100.0 * a.Length);
        return a[Math.Clamp(rank - 1, 0, a.Length - 1)];
    }
}
