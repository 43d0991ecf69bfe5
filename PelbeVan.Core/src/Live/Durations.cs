namespace PelbeVan.Core.Live;

/// <summary>Duration wording, shared by alerts, the live status and the history window.</summary>
public static class Durations
{
    /// <summary>"42 seconds", "7 min 12 s", "3 h 20 min", "2 d 4 h".</summary>
    public static PelbeVan.Core.Localization.Text Of(TimeSpan d)
    {
        // Negative spans, e.g. from a clock step, read as zero seconds.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        var s = (long)Math.Round(d.TotalSeconds);
        if (s < 60) return PelbeVan.Core.Localization.Text.Of("Duration.Seconds", s);
        if (s < 3600)
            return s % 60 == 0
                ? PelbeVan.Core.Localization.Text.Of("Duration.Minutes", s / 60)
                : PelbeVan.Core.Localization.Text.Of("Duration.MinSec", s / 60, s % 60);
        // Above an hour, rounds to the nearest minute: 12040 s gives (12040+30)/60 = 201, "3 h 21
        // min".
        var m = (s + 30) / 60;
        if (m < 1440)
            return PelbeVan.Core.Localization.Text.Of("Duration.HourMin", m / 60, m % 60);
        // Days show whole hours and drop minutes: 3120 min is 2 d 4 h.
        return PelbeVan.Core.Localization.Text.Of("Duration.DayHour", m / 1440, (m % 1440) / 60);
    }
}
