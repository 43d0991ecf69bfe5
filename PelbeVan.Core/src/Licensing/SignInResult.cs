/*
 * Immutable record of one sign-in attempt: success, message, OtpRequired flag, license status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Licensing;

/// <summary>
/// Positional record, so equality compares all four values.
/// </summary>
public sealed record SignInResult(
    bool Success,
    Text Message,
    bool OtpRequired,
    LicenseStatus Status);
