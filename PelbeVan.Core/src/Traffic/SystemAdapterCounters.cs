/*
 * Lists cumulative sent and received bytes, with adapter Id and name, for each network adapter
 * that is up, skipping loopback and tunnel types and any adapter whose lowercased description plus
 * name contains a Virtual keyword.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace PelbeVan.Core.Traffic;

/// <summary>Platform byte counters per physical adapter that is up; virtual, tunnel and loopback
/// adapters are skipped.</summary>
public sealed class SystemAdapterCounters : IAdapterCounters
{
    private static readonly string[] Virtual =
        ["virtual", "vpn", "tap", "wintun", "wireguard", "hyper-v", "vethernet", "tailscale", "zerotier", "loopback", "bluetooth", "docker", "wsl"];

    public IReadOnlyList<AdapterCounters> Read()
    {
        var list = new List<AdapterCounters>();
        // An exception partway through returns the adapters gathered so far.
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var name = (n.Description + " " + n.Name).ToLowerInvariant();
                // Plain substring match: "Hyper-V Virtual Ethernet Adapter" lowercased contains
                // "hyper-v" and is skipped.
                if (Virtual.Any(name.Contains)) continue;
                var s = n.GetIPStatistics();
                list.Add(new AdapterCounters(n.Id, n.Name, s.BytesSent, s.BytesReceived));
            }
        }
        catch { /* counter read must not fail the caller */ }
        return list;
    }
}
