namespace PelbeVan.Core.Licensing;

/// <summary>A machine registered on a licence.</summary>
public sealed record KeygenMachine(string Id, string Fingerprint, DateTimeOffset? Created);
