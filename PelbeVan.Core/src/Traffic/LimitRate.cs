using System.Globalization;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Traffic;

/// <summary>Limit rates as bits per second — same as speedtest and the ISP: 1 Mbps = 10⁶ bps
/// (decimal, not MiB). On the protocol, QoS takes KB/s, so the same value is /1000/8.</summary>
public static class LimitRate
{
    /// <summary>
    /// Preset rates in bits per second; 5_000_000 is 5 Mbps.
    /// </summary>
    public static readonly ulong[] AppPresets =
    [
        1_000_000, 2_000_000, 5_000_000, 10_000_000, 20_000_000, 50_000_000,
    ];
    public static readonly ulong[] GamePresets =
    [
        1_000_000, 2_000_000, 5_000_000, 10_000_000, 20_000_000,
    ];
    public static readonly ulong[] WuPresets =
    [
        5_000_000, 10_000_000, 20_000_000, 50_000_000,
    ];
    /// <summary>
    /// 256 Kbps to 1 Gbps; LimitList.Normalized keeps entries only within this same range.
    /// </summary>
    public const ulong AppMin = 256_000, AppMax = 1_000_000_000;
    public const ulong WuMin = 256_000, WuMax = 1_000_000_000;

    /// <summary>Display text for a rate: Rate.Mbps from 1 Mbps up, otherwise Rate.Kbps.</summary>
    public static Text Of(ulong bitsPerSecond) => bitsPerSecond >= 1_000_000
        ? Text.Of("Rate.Mbps", bitsPerSecond / 1_000_000.0)
        : Text.Of("Rate.Kbps", bitsPerSecond / 1000.0);

    /// <summary>Text + the unit it was typed in; the result is a whole number of Kbps within min..max.</summary>
    public static bool TryParse(string? input, RateUnit unit, ulong min, ulong max, out ulong bitsPerSecond)
    {
        bitsPerSecond = 0;
        // Spaces and no-break spaces are removed and decimal commas become points, so "1,5" reads
        // as 1.5.
        string s = (input ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace(',', '.');
        // 12 characters is already past the largest accepted value —
        // and it keeps the parse below from having to work on arbitrarily long text.
        if (s.Length > 12 || s.Length == 0
            || !double.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double v)
            || !double.IsFinite(v) || v <= 0) return false;
        // Example: 1.5 Mbps gives 1500 Kbps; 0.4 Kbps rounds to 0 and is rejected.
        double raw = unit == RateUnit.Mbps ? v * 1000 : v;    // -> whole Kbps
        double kbps = Math.Round(raw);
        if (kbps < 1 || kbps > max / 1000.0) return false;     // a whole Kbps and inside the range, or nothing
        bitsPerSecond = (ulong)kbps * 1000;
        // Min is checked after rounding: 255.6 Kbps rounds to 256 and passes.
        return bitsPerSecond >= min && bitsPerSecond <= max;
    }

    /// <summary>Text + unit from the value: Mbps if ≥1M, otherwise Kbps — not from the typed text, to not lose anything while switching.</summary>
    public static (string Text, RateUnit Unit) ToInput(ulong bitsPerSecond) => bitsPerSecond >= 1_000_000
        ? ((bitsPerSecond / 1_000_000.0).ToString("0.###", Loc.Culture), RateUnit.Mbps)
        : ((bitsPerSecond / 1000.0).ToString("0", Loc.Culture), RateUnit.Kbps);

    /// <summary>For the protocol: bits/s -> KB/s, round-nearest (ISPs also use decimal rates).</summary>
    public static uint ToKilobytesPerSecond(ulong bitsPerSecond) => (uint)Math.Round(bitsPerSecond / 8000.0);
    /// <summary>
    /// Inverse only up to rounding: 1_003_000 bps gives 125 KB/s, which returns 1_000_000 bps.
    /// </summary>
    public static ulong FromKilobytesPerSecond(uint kilobytesPerSecond) => kilobytesPerSecond * 8000UL;
}
