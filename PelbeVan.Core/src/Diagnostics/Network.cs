namespace PelbeVan.Core.Diagnostics;

/// <summary>Ping result per target.</summary>
public sealed record PingResult(string Target, PingStats? Stats);

/// <summary>DNS check: current resolver timing and failures, and the fastest alternative found.</summary>
public sealed record DnsCheck(double? CurrentMs, int CurrentFailures, string? BestName, double? BestMs);
