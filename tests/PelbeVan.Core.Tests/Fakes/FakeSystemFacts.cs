/*
 * Describes a fixed test machine through ISystemFacts. Every fact is a settable property, so a
 * test can change just one, and the adapter list starts empty.
 */
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Tests.Fakes;

/// <summary>A Windows 11 machine run as administrator, with the adapters a test gives it.</summary>
public sealed class FakeSystemFacts : ISystemFacts
{
    public bool IsWindows { get; set; } = true;
    public bool IsAdministrator { get; set; } = true;
    public int WindowsBuild { get; set; } = 22631;
    public string WindowsName { get; set; } = "Windows 11 Pro 23H2";
    public string CpuName { get; set; } = "Test CPU";
    public int LogicalCores { get; set; } = 8;
    /// <summary>
    /// 16 × 2^30 bytes, that is 16 GiB.
    /// </summary>
    public long TotalRamBytes { get; set; } = 16L << 30;
    public string GpuName { get; set; } = "Test GPU";
    public List<AdapterInfo> Adapters { get; } = new();

    /// <summary>
    /// Returns the live list itself, so adapters added later are visible through it.
    /// </summary>
    public IReadOnlyList<AdapterInfo> GetAdapters() => Adapters;

    /// <summary>A wired adapter carrying the default route.</summary>
    public static AdapterInfo Ethernet(string guid = "{11111111-2222-3333-4444-555555555555}") =>
        new(guid, "Ethernet", "Test Ethernet Controller", 1_000_000_000, 1500, "Ethernet",
            IsDefaultRoute: true, IsVirtual: false, Gateway: "192.168.1.1", IPv4: "192.168.1.20",
            DnsServers: ["192.168.1.1"]);
}
