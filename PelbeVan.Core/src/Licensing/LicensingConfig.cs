namespace PelbeVan.Core.Licensing;

/// <summary>Les constantes du système de licence, au même endroit.</summary>
public sealed record LicensingConfig(Uri BaseUrl, string AccountId, string PublicKeyHex)
{
    /// <summary>Durée de la grâce hors-ligne, puis coupure.</summary>
    public TimeSpan OfflineGrace { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Avertissement avant la coupure de la grâce hors-ligne.</summary>
    public TimeSpan OfflineWarning { get; init; } = TimeSpan.FromDays(2);

    /// <summary>Intervalle normal entre deux revalidations.</summary>
    public TimeSpan RecheckInterval { get; init; } = TimeSpan.FromHours(24);

    /// <summary>Écart aléatoire maximal appliqué à la date de revalidation.</summary>
    public TimeSpan RecheckJitter { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Timer hors-ligne : on retente plus vite.</summary>
    public TimeSpan RetryWhenOffline { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Durée du relâchement du plafond HWID.</summary>
    public TimeSpan HwidResetCooldown { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Ancienneté max d'une réponse vérifiée réutilisée.</summary>
    public TimeSpan MaxResponseAge { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The timing values are init properties, not constructor parameters, so override them with a
    /// with-expression. With these defaults, offline retries come after 1 h ± 30 min, because
    /// LicenseRecheck caps the jitter at half the base interval.
    /// </summary>
    public static readonly LicensingConfig Default = new(
        new Uri("https://api.keygen.sh"),
        "00000000-0000-0000-0000-000000000000",
        "8c4076a5ec79234a53d702e22d8e65bc4c0f1762862fad9d24f89b9e6b6dcfa7");
}
