using PelbeVan.Core.Live;

namespace PelbeVan.Core.Games;

/// <summary>What the player felt across one match — the essentials, plus the app most likely to
/// be behind any lag.</summary>
public sealed record GameSummary(
    string Game,
    DateTime StartUtc,
    DateTime EndUtc,
    double? MedianMs,
    double? P95Ms,
    double? JitterMs,
    double LossPct,
    int Outages,
    int Spikes,
    int LossPeriods,
    string? TopApp,
    long TopAppBytes,
    int Samples)
{
    public TimeSpan Duration => EndUtc - StartUtc;

    /// <summary>Builds the summary from the probe and flow data recorded inside the window.</summary>
    public static GameSummary Build(string game, DateTime startUtc, DateTime endUtc, HistoryStore history)
    {
        // Only public targets with a median are kept, fastest first, so the first one supplies the
        // latency figures.
        List<TargetStats> stats = history.GetTargetStats(startUtc, endUtc)
            .Where(s => s.Role == TargetRole.Public && s.MedianMs is not null)
            .OrderBy(s => s.MedianMs)
            .ToList();

        // Null when no public target had a median, which leaves median, p95 and jitter null.
        TargetStats? best = stats.FirstOrDefault();
        IReadOnlyList<LiveEvent> events = history.GetEvents(startUtc, endUtc);
        (string App, string? Process, long Down, long Up) top =
            history.GetTopApps(startUtc, endUtc, 1).FirstOrDefault();

        // Loss is the worst kept target's loss rather than the best one's, and Samples adds up
        // every probe those targets sent.
        return new GameSummary(
            game,
            startUtc,
            endUtc,
            best?.MedianMs,
            best?.P95Ms,
            best?.JitterMs,
            stats.Count == 0 ? 0 : stats.Max(s => s.LossPct),
            events.Count(e => e.Kind == LiveEventKind.Outage),
            events.Count(e => e.Kind == LiveEventKind.Spike),
            events.Count(e => e.Kind == LiveEventKind.Loss),
            top.Process,
            top.Down + top.Up,
            stats.Sum(s => s.Sent));
    }
}
