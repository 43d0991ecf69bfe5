using PelbeVan.Core.Live;

namespace PelbeVan.Core.Tests.Live;

public class MonitorSettingsTests
{
    [Fact]
    public void Saved_settings_load_back_with_out_of_range_values_clamped()
    {
        using var dir = new TempDir();
        new MonitorSettings
        {
            PauseOnBattery = true, AlertSpike = false, QuietEnabled = true, QuietFrom = 23 * 60, QuietTo = 5000,
            RetentionDays = 1000, DailyAlertCap = 0, DataQuotaGb = -5, DataResetDay = 31,
            DataNotifiedLevel = 80, DataNotifiedPeriod = "2026-02-15", Targets = ["not an address", "127.0.0.1"],
        }.Save(dir.Path);

        var s = MonitorSettings.Load(dir.Path);
        Assert.True(s.PauseOnBattery);
        Assert.False(s.AlertSpike);
        Assert.Equal((80, "2026-02-15"), (s.DataNotifiedLevel, s.DataNotifiedPeriod));
        Assert.Equal(365, s.RetentionDays);
        Assert.Equal(1, s.DailyAlertCap);
        Assert.Equal(0, s.DataQuotaGb);
        Assert.Equal(28, s.DataResetDay);
        Assert.Equal(1439, s.QuietTo);
        Assert.Equal(["127.0.0.1"], s.Targets);

        File.WriteAllText(dir.File(MonitorSettings.FileName), "{ not json");
        Assert.Equal(30, MonitorSettings.Load(dir.Path).RetentionDays);
    }

    [Fact]
    public void Quiet_hours_wrap_past_midnight()
    {
        var s = new MonitorSettings { QuietEnabled = true, QuietFrom = 22 * 60, QuietTo = 7 * 60 };
        Assert.True(s.IsQuietTime(new DateTime(2026, 3, 10, 23, 30, 0)));
        Assert.True(s.IsQuietTime(new DateTime(2026, 3, 10, 6, 59, 0)));
        Assert.False(s.IsQuietTime(new DateTime(2026, 3, 10, 7, 0, 0)));
        s.QuietEnabled = false;
        Assert.False(s.IsQuietTime(new DateTime(2026, 3, 10, 23, 30, 0)));
    }
}
