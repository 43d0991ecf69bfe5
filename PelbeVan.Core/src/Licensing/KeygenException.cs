using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Licensing;

/// <summary>A failure of the licence server or of its reply, with the server's error code when it gave one.</summary>
public sealed class KeygenException(KeygenErrorKind kind, Text text, string? code = null, TimeSpan? retryAfter = null)
    : LocalizedException(text)
{
    public KeygenErrorKind Kind { get; } = kind;

    public string? Code { get; } = code;

    /// <summary>The server's Retry-After, for <see cref="KeygenErrorKind.RateLimited"/>.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>The server could not be used for a reason that is not about the licence.</summary>
    public bool IsTransient => Kind is KeygenErrorKind.Network or KeygenErrorKind.RateLimited;
}
