/*
 * Collects per-core performance readings while the CPU is loaded and judges whether they show
 * throttling. Sample skips readings taken on battery, with busy under BusyMin, or with performance
 * outside 0 to 1000, and stores the rest under a lock. Summary turns them into a median and dip
 * share, and Verdict classifies that summary.
 */
namespace PelbeVan.Core.Frames;

/// <summary>Result of a throttle watch: loaded sample count, median core performance, share of dips and end time.</summary>
public sealed record ThrottleSummary(int LoadedSamples, double MedianPerformance, double DipShare, DateTime EndedUtc);

public sealed class ThrottleWatch : IDisposable
{
    public const double BusyMin = 10;
    public const double SustainedBelow = 85;
    public const double DipBelow = 70;
    public const double DipShareMin = 0.25;
    public const int MinSamples = 6;
    readonly ICpuPerf _perf;
    readonly List<double> _loaded = new();
    readonly object _gate = new();

    public ThrottleWatch(ICpuPerf? perf = null) => _perf = perf ?? new PdhCpuPerf();

    /// <summary>Between runs: clears the collected samples and releases the counter query.</summary>
    public void Reset()
    {
        lock (_gate) { _loaded.Clear(); try { _perf.Dispose(); } catch { } }
    }

    public void Sample(bool? onBattery)
    {
        var s = _perf.Sample();
        if (s == null || onBattery == true) return;
        if (s.BusyPercent < BusyMin || s.MaxCorePerformance <= 0 || s.MaxCorePerformance > 1000) return;
        // The list is capped at 100,000 readings; later ones are dropped.
        lock (_gate) if (_loaded.Count < 100_000) _loaded.Add(s.MaxCorePerformance);
    }

    public ThrottleSummary? Summary(DateTime nowUtc)
    {
        lock (_gate) return Summarize(_loaded, nowUtc);
    }

    public static ThrottleSummary? Summarize(IReadOnlyCollection<double> loaded, DateTime nowUtc)
    {
        if (loaded.Count < MinSamples) return null;
        var list = loaded.OrderBy(x => x).ToList();
        int n = list.Count;
        // Example: 60, 80, 90, 95, 100, 105 gives n=6, a median of (90+95)/2 = 92.5, and a dip
        // share of 1/6, since only 60 is under 70.
        var median = n % 2 == 1 ? list[n / 2] : (list[n / 2 - 1] + list[n / 2]) / 2;
        return new ThrottleSummary(n, Math.Round(median, 1), list.Count(x => x < DipBelow) / (double)n, nowUtc);
    }

    /// <summary>Verdict: limited only on clear throttle evidence.</summary>
    public static ThrottleVerdict Verdict(ThrottleSummary? s)
    {
        if (s == null || s.LoadedSamples < MinSamples) return ThrottleVerdict.Unknown;
        // Sustained is checked first, so a low median wins over a high dip share; the example
        // above passes both checks and is Ok.
        if (s.MedianPerformance < SustainedBelow) return ThrottleVerdict.Sustained;
        if (s.DipShare >= DipShareMin) return ThrottleVerdict.Dips;
        return ThrottleVerdict.Ok;
    }

    public void Dispose() => _perf.Dispose();
}
