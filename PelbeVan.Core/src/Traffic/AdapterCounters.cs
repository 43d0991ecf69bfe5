namespace PelbeVan.Core.Traffic;

/// <summary>
/// One network adapter's cumulative byte counters.
/// </summary>
public sealed record AdapterCounters(string Id, string Name, long Sent, long Received);
