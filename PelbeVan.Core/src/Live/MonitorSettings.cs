using System.IO;
using System.Net;
using System.Text.Json;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Live;

/// <summary>
/// Options of the live monitor, its alerts, its history and the data quota, stored as
/// <c>monitor.settings.json</c> in the data folder. Out-of-range values are clamped on load
/// and by <see cref="Normalized"/>.
/// </summary>
public sealed class MonitorSettings
{
    public const string FileName = "monitor.settings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly string[] DefaultTargets = ["1.1.1.1", "8.8.8.8"];

    /// <summary>Off pauses the monitor with <see cref="PauseReason.Disabled"/>.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Public addresses pinged each tick besides the gateway.</summary>
    public List<string> Targets { get; set; } = [.. DefaultTargets];

    public bool AlertOutage { get; set; } = true;
    public bool AlertSpike { get; set; } = true;
    public bool AlertLoss { get; set; } = true;
    /// <summary>Most alerts shown per local day, 1–50.</summary>
    public int DailyAlertCap { get; set; } = 5;

    /// <summary>Quiet hours, as minutes of the local day; From after To wraps past midnight.</summary>
    public bool QuietEnabled { get; set; }
    public int QuietFrom { get; set; } = 22 * 60;
    public int QuietTo { get; set; } = 7 * 60;

    /// <summary>Days of minute and hour history kept, 7–365.</summary>
    public int RetentionDays { get; set; } = 30;
    public bool PauseOnBattery { get; set; }

    /// <summary>Monthly quota in decimal GB; 0 turns it off.</summary>
    public double DataQuotaGb { get; set; }
    /// <summary>Day of the month the data period starts, 1–28.</summary>
    public int DataResetDay { get; set; } = 1;
    /// <summary>Highest quota step notified in <see cref="DataNotifiedPeriod"/> (0, 80 or 100).</summary>
    public int DataNotifiedLevel { get; set; }
    /// <summary>Start of the period the level belongs to, "yyyy-MM-dd".</summary>
    public string? DataNotifiedPeriod { get; set; }

    /// <summary>True inside the quiet hours; a zero-length span is never quiet.</summary>
    public bool IsQuietTime(DateTime local)
    {
        if (!QuietEnabled || QuietFrom == QuietTo) return false;
        var m = local.Hour * 60 + local.Minute;
        return QuietFrom < QuietTo ? m >= QuietFrom && m < QuietTo : m >= QuietFrom || m < QuietTo;
    }

    /// <summary>A copy with every value in range; unusable targets are dropped, none left gives the defaults.</summary>
    public MonitorSettings Normalized()
    {
        var data = new DataUsageSettings { ResetDay = DataResetDay, MonthlyQuotaGb = DataQuotaGb }.Normalized();
        var targets = (Targets ?? []).Select(t => t?.Trim()).Where(t => IPAddress.TryParse(t, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(4).Select(t => t!).ToList();
        var n = Clone();
        n.Targets = targets.Count > 0 ? targets : [.. DefaultTargets];
        n.DailyAlertCap = Math.Clamp(DailyAlertCap, 1, 50);
        n.QuietFrom = Math.Clamp(QuietFrom, 0, 1439);
        n.QuietTo = Math.Clamp(QuietTo, 0, 1439);
        n.RetentionDays = Math.Clamp(RetentionDays, 7, 365);
        n.DataResetDay = data.ResetDay;
        n.DataQuotaGb = data.MonthlyQuotaGb;
        return n;
    }

    /// <summary>Deep copy through a JSON round trip; the copy is not normalized.</summary>
    public MonitorSettings Clone() => JsonSerializer.Deserialize<MonitorSettings>(JsonSerializer.Serialize(this, Json), Json)!;

    /// <summary>A missing, unreadable or malformed file gives the defaults.</summary>
    public static MonitorSettings Load(string dataDir)
    {
        try
        {
            var p = Path.Combine(dataDir, FileName);
            return File.Exists(p)
                ? (JsonSerializer.Deserialize<MonitorSettings>(File.ReadAllText(p), Json) ?? new()).Normalized()
                : new();
        }
        catch { return new(); }
    }

    public void Save(string dataDir) => DurableFile.WriteAllText(Path.Combine(dataDir, FileName), JsonSerializer.Serialize(this, Json));
}
