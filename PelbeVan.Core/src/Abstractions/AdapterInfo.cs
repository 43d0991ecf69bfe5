namespace PelbeVan.Core.Abstractions;

/// <summary>Read-only network adapter metadata: speed and link, without changing anything.</summary>
public sealed record AdapterInfo(
    string Id,
    string Name,
    string Description,
    long SpeedBitsPerSec,
    int Mtu,
    string Type,
    bool IsDefaultRoute,
    bool IsVirtual,
    string Gateway,
    string IPv4,
    IReadOnlyList<string>? DnsServers = null);
