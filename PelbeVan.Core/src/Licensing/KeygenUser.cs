namespace PelbeVan.Core.Licensing;

/// <summary>The signed-in user, with the date of the last hardware reset when the account carries one.</summary>
public sealed record KeygenUser(string Id, string Email, DateTimeOffset? LastHwidResetUtc);
