using System.Net.NetworkInformation;

namespace PelbeVan.Core.Diagnostics;

/// <summary>One monitor tick: when, and the RTT (null = the ping timed out).</summary>
public sealed record PingSample(DateTime TimeUtc, double? RttMs);

/// <summary>
/// Aggregates over a window of pings. Pure (no I/O) so it's covered by tests; the same numbers
/// the Telegram diagnostic recomputes per host.
/// </summary>
/// <param name="JitterMs">
/// Mean absolute difference between consecutive successful pings (RFC 3550 style) - how "steady"
/// the line is, which matters more for games than the raw average.
/// </param>
public sealed record PingStats(int Sent, int Lost, double AvgMs, double MinMs, double MaxMs, double JitterMs)
{
    /// <summary>No samples yet.</summary>
    public static readonly PingStats Empty = new(0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Zero sent returns 0 rather than dividing by zero.
    /// </summary>
    public double LossPercent => Sent == 0 ? 0 : 100.0 * Lost / Sent;

    /// <summary>Aggregate a window; <paramref name="samples"/> null means a lost packet.</summary>
    public static PingStats Compute(IEnumerable<double?> samples)
    {
        var all = samples.ToList();
        if (all.Count == 0) return Empty;

        // Lost samples are dropped before jitter is computed, so jitter spans gaps. For 20, null,
        // 30, 25 the differences are 10 and 5, giving 7.5.
        var ok = all.Where(s => s is not null).Select(s => s!.Value).ToList();
        var lost = all.Count - ok.Count;
        // When all pings are lost, the timing figures are 0 and LossPercent is 100.
        if (ok.Count == 0) return new PingStats(all.Count, lost, 0, 0, 0, 0);

        double jitter = 0;
        // A single successful ping gives jitter 0.
        if (ok.Count > 1)
        {
            double sum = 0;
            for (int i = 1; i < ok.Count; i++) sum += Math.Abs(ok[i] - ok[i - 1]);
            jitter = sum / (ok.Count - 1);
        }
        return new PingStats(all.Count, lost, ok.Average(), ok.Min(), ok.Max(), jitter);
    }
}

/// <summary>
/// Endless ICMP pings to one host with a rolling window - the engine behind the "Monitor" screen.
/// Samples arrive on a thread-pool thread via <see cref="SampleReceived"/>; callers marshal to
/// their UI thread.
/// </summary>
public sealed class PingMonitor : IDisposable
{
    /// <summary>
    /// The default of 90 samples at the default 1000 ms interval is roughly 90 seconds of history.
    /// </summary>
    private readonly int _capacity;
    private CancellationTokenSource? _cts;
    private readonly object _gate = new();
    private readonly Queue<PingSample> _window = new();

    /// <summary>Target the current/last run was started for ("" before the first start).</summary>
    public string Host { get; private set; } = "";

    public PingMonitor(int capacity = 90) => _capacity = capacity;

    /// <summary>Fired per tick - the pinged host is <see cref="Host"/>.</summary>
    public event Action<PingSample>? SampleReceived;

    /// <summary>
    /// This reads false after Stop, because Stop nulls _cts.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    /// <summary>All samples in the window (oldest first) - the graph draws from this.</summary>
    public IReadOnlyList<PingSample> Samples()
    {
        // The loop enqueues from a thread-pool thread, so readers get a copy taken under the lock.
        lock (_gate) return _window.ToList();
    }

    public PingStats Snapshot()
    {
        lock (_gate) return PingStats.Compute(_window.Select(s => s.RttMs));
    }

    /// <summary>Begin pinging <paramref name="host"/> every <paramref name="intervalMs"/> ms (restarts if already running).</summary>
    public void Start(string host, int intervalMs = 1000)
    {
        Stop();
        lock (_gate) _window.Clear();
        Host = host;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The task is fire-and-forget. The token stops it from starting if Stop wins the race.
        _ = Task.Run(() => LoopAsync(host, intervalMs, ct), ct);
    }

    public void Stop()
    {
        var cts = _cts;
        // _cts is cleared before cancelling, so IsRunning reads false at once and a second Stop
        // does nothing.
        _cts = null;
        if (cts is null) return;
        try { cts.Cancel(); } catch { /* already cancelled */ } //NOSONAR (S2486) - benign
        cts.Dispose();
    }

    private async Task LoopAsync(string host, int intervalMs, CancellationToken ct)
    {
        using var ping = new Ping();
        while (!ct.IsCancellationRequested)
        {
            double? rtt = null;
            try
            {
                // SendPingAsync gets no token, so cancellation is noticed only after this ping
                // finishes (at most 1000 ms). Each tick takes the ping time plus intervalMs.
                var reply = await ping.SendPingAsync(host, 1000).ConfigureAwait(false);
                // Any non-success status leaves rtt null, which counts as a lost sample.
                if (reply.Status == IPStatus.Success) rtt = reply.RoundtripTime;
            }
            catch (OperationCanceledException) { return; }
            catch { /* unreachable host / network error → it's a lost sample */ }

            var sample = new PingSample(DateTime.UtcNow, rtt);
            lock (_gate)
            {
                // The oldest samples are trimmed so the window never exceeds _capacity.
                _window.Enqueue(sample);
                while (_window.Count > _capacity) _window.Dequeue();
            }
            // The event is raised outside the lock, so a slow handler doesn't block Samples or
            // Snapshot.
            try { SampleReceived?.Invoke(sample); } catch { /* never let a handler break the loop */ }

            try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose() => Stop();
}
