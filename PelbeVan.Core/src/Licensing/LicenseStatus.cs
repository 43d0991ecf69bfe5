namespace PelbeVan.Core.Licensing;

using PelbeVan.Core.Localization;

/// <summary>
/// Message + état de la licence. Le message est un <see cref="Text"/> résolu une fois chez le
/// producteur, jamais recalculé par l'UI — l'UI n'a qu'à l'afficher.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    Text Message,
    string? Email = null,
    DateTimeOffset? LastValidatedUtc = null,
    DateTimeOffset? LicenseExpiry = null,
    bool IsTest = false)
{
    /// <summary>Fin de la tolérance hors-ligne — null hors grâce hors-ligne.</summary>
    public DateTimeOffset? OfflineEndsUtc { get; init; }

    /// <summary>La grâce hors-ligne s'arrête bientôt alors qu'on n'a pas encore pu revalider.</summary>
    public bool GraceEndingSoon { get; init; }

    /// <summary>Date du prochain relâchement du plafond de machines, si connue.</summary>
    public DateTimeOffset? NextResetUtc { get; init; }

    // Vrai seulement pour une licence valide ou en grâce hors-ligne.
    public bool AllowsOptimizations => State is LicenseState.ValidOnline or LicenseState.ValidOffline;

    /// <summary>Personne n'est connecté.</summary>
    public static LicenseStatus SignedOut(Text? message = null) => new(LicenseState.NotSignedIn, message ?? Text.Of("Lic.SignInToActivate"));
}
