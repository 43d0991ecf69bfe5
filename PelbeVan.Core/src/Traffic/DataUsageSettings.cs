namespace PelbeVan.Core.Traffic;

/// <summary>Monthly data billing setting: the day the period resets and the quota in GB.</summary>
public sealed class DataUsageSettings
{
    public int ResetDay { get; set; } = 1;
    public double MonthlyQuotaGb { get; set; }

    /// <summary>
    /// The day is capped at 28 so it exists in every month; quota 0 turns quota warnings off.
    /// </summary>
    public DataUsageSettings Normalized() => new()
    {
        ResetDay = Math.Clamp(ResetDay, 1, 28),
        MonthlyQuotaGb = Math.Clamp(MonthlyQuotaGb, 0, 100_000),
    };
}
