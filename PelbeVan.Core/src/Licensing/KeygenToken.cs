namespace PelbeVan.Core.Licensing;

/// <summary>A user token from the login; <see cref="Token"/> is the Bearer secret, <see cref="Id"/> names it for revocation.</summary>
public sealed record KeygenToken(string Id, string Token, DateTimeOffset? Expiry);
