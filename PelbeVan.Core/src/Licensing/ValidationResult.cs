namespace PelbeVan.Core.Licensing;

/// <summary>
/// Outcome of one validate-key call. <see cref="Signed"/> is the verified response, kept as the offline proof;
/// <see cref="Nonce"/> is the one sent with the request.
/// </summary>
public sealed record ValidationResult(
    bool Valid,
    string Code,
    string? Detail,
    string? LicenseId,
    DateTimeOffset? LicenseExpiry,
    SignedResponse Signed,
    long Nonce,
    string? Kind);
