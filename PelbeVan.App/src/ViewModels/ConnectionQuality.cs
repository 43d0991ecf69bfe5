using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Verdict for a burst of pings — localisation key + CSS badge class.
/// </summary>
public static class ConnectionQuality
{
    /// <summary>Excellent ceiling for the average RTT.</summary>
    public const double ExcellentPingMs = 25;
    /// <summary>Excellent ceiling for jitter.</summary>
    public const double ExcellentJitterMs = 6;
    /// <summary>Good ceiling for loss.</summary>
    public const double GoodLossPct = 1;
    /// <summary>Good ceiling for the average RTT.</summary>
    public const double GoodPingMs = 60;
    /// <summary>Good ceiling for jitter.</summary>
    public const double GoodJitterMs = 15;
    /// <summary>Fair ceiling for loss.</summary>
    public const double FairLossPct = 3;
    /// <summary>Fair ceiling for the average RTT.</summary>
    public const double FairPingMs = 120;

    /// <summary>Verdict key + CSS badge class for the given ping statistics.</summary>
    public static (string Key, string Css) Evaluate(PingStats s)
    {
        // Fewer than three pings give no verdict yet; this also stops zero sent, zero lost from
        // reading as offline.
        if (s.Sent < 3)
            return ("Quality.Analyzing", "Idle");
        // Checked before the loss tiers so total loss shows as offline rather than poor.
        if (s.Lost == s.Sent)
            return ("Quality.Offline", "Bad");
        // Tiers run best to worst and the first match wins. Ceilings are strict, so an average of
        // exactly 25 ms drops to Good.
        if (s.LossPercent == 0 && s.AvgMs < ExcellentPingMs && s.JitterMs < ExcellentJitterMs)
            return ("Quality.Excellent", "Good");
        if (s.LossPercent < GoodLossPct && s.AvgMs < GoodPingMs && s.JitterMs < GoodJitterMs)
            return ("Quality.Good", "Good");
        // Fair ignores jitter.
        if (s.LossPercent < FairLossPct && s.AvgMs < FairPingMs)
            return ("Quality.Fair", "Warn");
        return ("Quality.Poor", "Bad");
    }

    /// <summary>Localised "how the verdict was computed" footnote.</summary>
    public static string Criteria(int samples, string host)
        => Loc.F("Quality.Criteria", samples, host,
            ExcellentPingMs, ExcellentJitterMs, GoodLossPct,
            GoodPingMs, GoodJitterMs, FairLossPct, FairPingMs);

    /// <summary>Bufferbloat grade for the added latency, + the matching CSS badge class.</summary>
    public static (string Grade, string Css) Bufferbloat(double addedMs)
    {
        var grade = LatencyGrades.Bufferbloat(addedMs);
        // Any grade other than A+, A, B or C gets the Bad badge.
        return (grade, grade is "A+" or "A" ? "Good" : grade is "B" or "C" ? "Warn" : "Bad");
    }
}
