namespace PelbeVan.Core.Licensing;

/// <summary>Prochain passage en ligne : la date attendue d'une nouvelle validation serveur.</summary>
public static class LicenseRecheck
{
    /// <param name="lastAttempt">Date de la dernière tentative.</param>
    /// <param name="lastState">Dernier état connu.</param>
    public static DateTimeOffset NextDue(DateTimeOffset lastAttempt, LicenseState lastState, LicensingConfig cfg, double random)
    {
        // Only ValidOffline uses the short retry. Every other state waits the full interval.
        var baseEcart = lastState == LicenseState.ValidOffline ? cfg.RetryWhenOffline : cfg.RecheckInterval;
        // Le jitter ne dépasse jamais la moitié de l'écart de base.
        var jitter = cfg.RecheckJitter;
        if (jitter > baseEcart / 2) jitter = baseEcart / 2;
        // random in [0, 1) maps to [-jitter, +jitter). Example: random 0.75 with 1 h jitter gives
        // +30 min, so the next check comes after 24 h 30 min.
        var delta = TimeSpan.FromTicks((long)((random * 2d - 1d) * jitter.Ticks));
        return lastAttempt + baseEcart + delta;
    }
}
