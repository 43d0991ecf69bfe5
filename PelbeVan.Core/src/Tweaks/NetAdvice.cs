using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// ویژگی‌های رایانه برای پیشنهادهای تب شبکه.
/// </summary>
public sealed record PcNetContext(bool? IsLaptop, int LogicalCores, double? DownloadMbps);

/// <summary>پیشنهاد شدن یا نشدن + دلیل به‌صورت متن محلی‌شده.</summary>
public sealed record TweakAdvice(bool Recommended, Text Reason);

public static class NetAdvice
{
    /// <summary>
    /// Inclusive threshold. 100 Mbps is recommended and 99.6 is not, yet the reason shows 99.6
    /// rounded to 100.
    /// </summary>
    public const double ThrottleMinMbps = 100.0;

    /// <summary>همیشه پیشنهاد می‌شود.</summary>
    public static TweakAdvice Nagle(PcNetContext pc, TweakContext _) => new(true, Text.Of("Advice.Nagle"));

    /// <summary>پیشنهاد فقط وقتی سرعت دانلود دست‌کم ThrottleMinMbps است؛ سرعت ناشناخته = بدون پیشنهاد.</summary>
    public static TweakAdvice Throttle(PcNetContext pc, TweakContext _) =>
        pc.DownloadMbps is null
            ? new TweakAdvice(false, Text.Of("Advice.Throttle.Unknown"))
            : pc.DownloadMbps >= ThrottleMinMbps
                ? new TweakAdvice(true, Text.Of("Advice.Throttle.Fast", Math.Round(pc.DownloadMbps.Value)))
                : new TweakAdvice(false, Text.Of("Advice.Throttle.Slow", Math.Round(pc.DownloadMbps.Value)));
}
