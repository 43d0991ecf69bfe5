namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// One finished speed test as the history keeps it. Bufferbloat grades run "A+" to "F"; the
/// overall one is the worse of the two directions, and each is null when it was not measured.
/// </summary>
public sealed record SpeedTestRecord(
    DateTimeOffset AtUtc, double DownMbps, double UpMbps, double? IdlePingMs, string Server,
    string? Bufferbloat, string? BufferbloatDown, string? BufferbloatUp);
