namespace PelbeVan.Core.Diagnostics;

/// <summary>One compared metric: value before the change, after it, and whether that is good.</summary>
public sealed record EffectLine(string Metric, double Before, double After, bool Percent, EffectVerdict Verdict);

/// <summary>
/// Before/after comparison of two diagnostic runs - "did that actually fix anything, and by how
/// much". A change counts only if it exceeds a noise margin; the headline 1000× on an idle
/// channel of 0.21 ms → 0.0002 ms is real but meaningless, so it has to read as "unchanged".
/// Pure logic, the counterpart of the Telegram report's before/after table.
/// </summary>
public static class EffectCheck
{
    /// <summary>
    /// Only metrics present in both runs get a line, so the list can be empty.
    /// </summary>
    public static IReadOnlyList<EffectLine> Compare(ConnectionReport before, ConnectionReport after)
    {
        var lines = new List<EffectLine>();

        var b = before.Internet?.Stats;
        var a = after.Internet?.Stats;
        // Needs probes on both sides; a dead channel (all lost) has no average to compare.
        if (b is { Sent: > 0 } && a is { Sent: > 0 } && b.Sent > b.Lost && a.Sent > a.Lost)
        {
            // The margin is 2 ms or 10% of the before value. With 40 ms before, the margin is 4
            // ms, so 35 ms reads Better and 37 ms reads Same.
            Line("ping",   b.AvgMs,      a.AvgMs,      margin: Math.Max(2, b.AvgMs * 0.10));
            Line("jitter", b.JitterMs,   a.JitterMs,   margin: Math.Max(1, b.JitterMs * 0.25));
            // Loss uses a flat margin of one percentage point.
            Line("loss",   b.LossPercent, a.LossPercent, margin: 1, pct: true);
        }

        // Bufferbloat = added delay under load (margin: 10 ms or 20% of the base, whichever is
        // larger, so a bad Wi-Fi link and a clean cable aren't judged by the same absolute bar).
        if (before.Load is { } lb && after.Load is { } la)
            Line("down", lb.AddedMs, la.AddedMs, margin: Math.Max(10, lb.AddedMs * 0.2));
        if (before.LoadUp is { } ub && after.LoadUp is { } ua)
            Line("up", ub.AddedMs, ua.AddedMs, margin: Math.Max(10, ub.AddedMs * 0.2));

        return lines;

        // A change exactly equal to the margin still reads Same. Margins always scale from the
        // before value.
        void Line(string metric, double x, double y, double margin, bool pct = false) =>
            lines.Add(new EffectLine(metric, x, y, pct,
                y < x - margin ? EffectVerdict.Better : y > x + margin ? EffectVerdict.Worse : EffectVerdict.Same));
    }
}
