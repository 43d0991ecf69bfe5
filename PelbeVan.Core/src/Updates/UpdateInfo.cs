namespace PelbeVan.Core.Updates;

/// <summary>
/// A release newer than the running one, as the feed describes it: its notes in the asked language,
/// the installer's address, size in bytes and SHA-256 (hex).
/// </summary>
public sealed record UpdateInfo(Version Version, DateOnly Date, IReadOnlyList<string> Notes,
                                Uri Url, long Size, string Sha256);
