using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Wifi;

/// <summary>
/// What the Wi-Fi hop did to a match, judged from the gateway leg over the game window with the
/// thresholds of the checkup's link card. Null: nothing to say.
/// </summary>
public static class WifiGameAdvice
{
    /// <summary>Fewer gateway probes than this say nothing about a match.</summary>
    public const int MinSamples = 20;

    public static Text? Evaluate(bool onWifi, int sent, int lost, double? medianMs, double? p95Ms, double? jitterMs)
    {
        // A gateway that answered nothing is the router's problem, not the radio's.
        if (!onWifi || sent < MinSamples || sent - lost <= 0) return null;
        var lossPct = Math.Round(100.0 * lost / sent, 1);
        var jitter = Math.Round(jitterMs ?? 0, 1);
        if (lost > 0 || jitter >= 10)
            return Text.Of("Game.WifiUnstable", lossPct, jitter);
        if (jitter >= 3 || medianMs >= 15)
            return Text.Of("Game.WifiShaky", Math.Round(medianMs ?? 0), Math.Round(p95Ms ?? 0));
        return null;
    }
}
