using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace PelbeVan.App.Infrastructure;

/// <summary>Sleep/resume and mains/battery changes, as Windows reports them.</summary>
public sealed class PowerWatcher : IDisposable
{
    private bool _onBattery = OnBattery();

    /// <summary>True when the machine goes to sleep, false when it resumes. Raised on the SystemEvents thread.</summary>
    public event Action<bool>? SleepChanged;

    /// <summary>Raised only when the battery state flips.</summary>
    public event Action<bool>? BatteryChanged;

    public PowerWatcher() => SystemEvents.PowerModeChanged += OnPowerModeChanged;

    /// <summary>True when running on battery (no mains power); false when unknown.</summary>
    public static bool OnBattery()
    {
        try { return WF.SystemInformation.PowerStatus.PowerLineStatus == WF.PowerLineStatus.Offline; }
        catch { return false; }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Suspend: SleepChanged?.Invoke(true); break;
            case PowerModes.Resume: SleepChanged?.Invoke(false); break;
            case PowerModes.StatusChange:
                var now = OnBattery();
                if (now == _onBattery) return;
                _onBattery = now;
                BatteryChanged?.Invoke(now);
                break;
        }
    }

    public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;
}
