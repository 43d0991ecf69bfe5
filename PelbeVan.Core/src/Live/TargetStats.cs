namespace PelbeVan.Core.Live;

/// <summary>Per-target statistics over the live run. <c>Approximate</c> is true when the percentiles / jitter are
/// estimates rather than exact values.</summary>
public sealed record TargetStats(string Address, TargetRole Role, int Sent, int Lost, double? MedianMs, double? P95Ms, double? JitterMs, bool Approximate)
{
    /// <summary>
    /// Zero probes sent reports 0 rather than NaN; 3 lost of 40 gives 7.5.
    /// </summary>
    public double LossPct => Sent == 0 ? 0 : 100.0 * Lost / Sent;
}
