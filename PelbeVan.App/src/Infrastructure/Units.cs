using PelbeVan.Core.Localization;

namespace PelbeVan.App.Infrastructure;

/// <summary>Rates and sizes for display, in the UI language's number format.</summary>
public static class Units
{
    /// <summary>A rate in bits per second: "850 kb/s", "12.4 Mb/s", "1.2 Gb/s".</summary>
    public static string Rate(double bitsPerSecond)
    {
        var v = Math.Max(0, bitsPerSecond);
        return v switch
        {
            >= 1e9 => (v / 1e9).ToString("0.0", Loc.Culture) + " Gb/s",
            >= 1e6 => (v / 1e6).ToString(v >= 1e8 ? "0" : "0.0", Loc.Culture) + " Mb/s",
            _ => (v / 1e3).ToString("0", Loc.Culture) + " kb/s",
        };
    }

    /// <summary>A size in bytes, decimal units: "512 B", "3.4 MB", "1.25 GB".</summary>
    public static string Bytes(long bytes)
    {
        var v = (double)Math.Max(0, bytes);
        return v switch
        {
            >= 1e12 => (v / 1e12).ToString("0.00", Loc.Culture) + " TB",
            >= 1e9 => (v / 1e9).ToString("0.00", Loc.Culture) + " GB",
            >= 1e6 => (v / 1e6).ToString("0.0", Loc.Culture) + " MB",
            >= 1e3 => (v / 1e3).ToString("0", Loc.Culture) + " kB",
            _ => v.ToString("0", Loc.Culture) + " B",
        };
    }
}
