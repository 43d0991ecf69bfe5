namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Whether a speed test may start. A provider that publishes its results needs the user's
/// consent and takes one of the day's tests; any other starts freely.
/// </summary>
public static class SpeedTestPolicy
{
    public static SpeedTestStart TryStart(ISpeedTestProvider provider, SpeedTestUsage usage,
        bool consentRemembered, bool newlyConsented)
    {
        if (!provider.PublishesResults) return SpeedTestStart.Allowed;
        if (!consentRemembered && !newlyConsented) return SpeedTestStart.ConsentNeeded;
        return usage.TryConsume() ? SpeedTestStart.Allowed : SpeedTestStart.DailyLimitReached;
    }
}
