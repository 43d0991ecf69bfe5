namespace PelbeVan.Core.Licensing;

/// <summary>One licence of the signed-in user.</summary>
public sealed record KeygenLicense(string Id, string Key);
