using PelbeVan.Core.Live;

namespace PelbeVan.Core.Games;

/// <summary>One region, measured: a round-trip figure and how steady it was.</summary>
public sealed record RegionResult(
    ProviderInfo Provider,
    RegionTarget Region,
    double? MedianMs,
    double? JitterMs,
    int Sent,
    int Lost)
{
    /// <summary>
    /// Zero when nothing was sent. For example, 2 lost of 5 gives 40%.
    /// </summary>
    public double LossPct => Sent == 0 ? 0 : 100.0 * Lost / Sent;

    /// <summary>A region is usable when more than half its attempts came back. Below that the
    /// median describes only the lucky fraction of a bad link.</summary>
    public bool Usable => MedianMs is not null && Lost * 2 < Sent;
}

public sealed class RegionProbe
{
    /// <summary>Five connects per region: a median over five is enough to rank regions, and the
    /// spacing keeps the burst from looking like anything but a person opening a game.</summary>
    public const int Attempts = 5;

    public const int Parallel = 6;

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan Spacing = TimeSpan.FromMilliseconds(250);

    private readonly ITcpTimer _timer;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public RegionProbe(ITcpTimer? timer = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _timer = timer ?? new TcpTimer();
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Measures every region of <paramref name="provider"/>, a handful at a time.</summary>
    public async Task<IReadOnlyList<RegionResult>> MeasureAsync(
        ProviderInfo provider, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Regions are measured in parallel, six at a time: one at a time a full provider list
        // takes needlessly long, and six regions times five quick connects is a couple of dozen
        // small TCP handshakes, not a scan.
        using var gate = new SemaphoreSlim(Parallel);
        // This counter is shared by concurrent regions. Interlocked keeps each reported value
        // unique, though reports may arrive out of order.
        int done = 0;
        // Task.WhenAll keeps input order, so results line up with provider.Regions.
        return (await Task.WhenAll(provider.Regions.Select(async region =>
        {
            // The wait sits outside the try so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var samples = new List<double?>();
                for (int i = 0; i < Attempts; i++)
                {
                    // The delay comes only between attempts, so five attempts wait four times,
                    // about a second in all.
                    if (i > 0) await _delay(Spacing, ct).ConfigureAwait(false);
                    samples.Add(await _timer.ConnectAsync(region.Host, provider.Port, Timeout, ct)
                        .ConfigureAwait(false));
                }
                progress?.Report(Interlocked.Increment(ref done));
                return Summarize(provider, region, samples);
            }
            finally
            {
                gate.Release();
            }
        }).ToList()).ConfigureAwait(false)).ToList();
    }

    /// <summary>Median and jitter over the samples that returned; nulls count as loss.</summary>
    public static RegionResult Summarize(
        ProviderInfo provider, RegionTarget region, IReadOnlyList<double?> samples)
    {
        // Arrival order is kept because jitter compares neighbouring samples.
        List<double> got = samples.Where(s => s is not null).Select(s => s!.Value).ToList();

        double? jitter = null;
        // Jitter is the mean absolute change between consecutive samples. For example, 20, 30, 25
        // gives (10 + 5) / 2 = 7.5.
        if (got.Count > 1)
        {
            double total = 0;
            for (int i = 1; i < got.Count; i++) total += Math.Abs(got[i] - got[i - 1]);
            jitter = total / (got.Count - 1);
        }

        // Sent counts every attempt and Lost counts the nulls, so 3 returns of 5 gives Lost 2,
        // still usable since 4 < 5.
        return new RegionResult(
            provider,
            region,
            got.Count > 0 ? EventDetector.Median(got) : null,
            jitter,
            samples.Count,
            samples.Count - got.Count);
    }

    /// <summary>The fastest usable region, or <see langword="null"/> when none of them reached
    /// the provider — which is itself an answer: "nothing here responds" is the right verdict,
    /// not an error.</summary>
    public static RegionResult? Best(IEnumerable<RegionResult> results) =>
        results.Where(r => r.Usable).OrderBy(r => r.MedianMs).FirstOrDefault();
}
