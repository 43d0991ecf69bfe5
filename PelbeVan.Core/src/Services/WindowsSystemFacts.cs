using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Services;

/// <summary>
/// The facts of the machine this process runs on: Windows name and build from the registry,
/// rights from the process token, adapters from <see cref="NetworkInterface"/>.
/// </summary>
public sealed class WindowsSystemFacts : ISystemFacts
{
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Words in an adapter's name or description that mark it as VPN or virtual.</summary>
    private static readonly string[] VirtualWords =
        ["virtual", "vpn", "tap", "wintun", "wireguard", "hyper-v", "vethernet", "tailscale", "zerotier", "loopback"];

    private readonly IRegistry _registry;

    public WindowsSystemFacts(IRegistry? registry = null) => _registry = registry ?? new WindowsRegistry();

    public bool IsWindows => OperatingSystem.IsWindows();

    public bool IsAdministrator
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public int WindowsBuild => OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 0;

    /// <summary>
    /// ProductName with the feature update, e.g. "Windows 11 Pro 23H2". Windows 11 still calls
    /// itself "Windows 10" there; build 22000 and later is Windows 11.
    /// </summary>
    public string WindowsName
    {
        get
        {
            var product = Str(CurrentVersion, "ProductName");
            if (product is null) return RuntimeInformation.OSDescription;
            if (WindowsBuild >= 22000) product = product.Replace("Windows 10", "Windows 11");
            return Str(CurrentVersion, "DisplayVersion") is { } version ? product + " " + version : product;
        }
    }

    public string CpuName =>
        Str(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim() ?? "";

    public int LogicalCores => Environment.ProcessorCount;

    public long TotalRamBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>The first display adapter the driver names (class key 0000, 0001, ...).</summary>
    public string GpuName =>
        _registry.SubKeys(RegHive.LocalMachine, DisplayClass)
            .Where(k => k.All(char.IsDigit)).Order()
            .Select(k => Str(DisplayClass + "\\" + k, "DriverDesc"))
            .FirstOrDefault(n => n is not null) ?? "";

    /// <summary>The adapters that are up, loopback left out; an adapter that fails to read is skipped.</summary>
    public IReadOnlyList<AdapterInfo> GetAdapters()
    {
        var list = new List<AdapterInfo>();
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return list; }
        foreach (var n in all)
        {
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                var ip = n.GetIPProperties();
                var gateway = ip.GatewayAddresses.Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                var ipv4 = ip.UnicastAddresses.Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                int mtu;
                try { mtu = ip.GetIPv4Properties()?.Mtu ?? 0; }
                catch (NetworkInformationException) { mtu = 0; }   // no IPv4 on this adapter
                var words = (n.Name + " " + n.Description).ToLowerInvariant();
                list.Add(new AdapterInfo(
                    n.Id, n.Name, n.Description, Math.Max(0, n.Speed), mtu, n.NetworkInterfaceType.ToString(),
                    IsDefaultRoute: gateway is not null,
                    IsVirtual: n.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
                               || VirtualWords.Any(words.Contains),
                    Gateway: gateway?.ToString() ?? "",
                    IPv4: ipv4?.ToString() ?? "",
                    DnsServers: ip.DnsAddresses.Select(a => a.ToString()).ToList()));
            }
            catch (NetworkInformationException) { }
        }
        return list;
    }

    private string? Str(string path, string name) =>
        _registry.Get(RegHive.LocalMachine, path, name) is { Kind: RegKind.String, Data: string s } && s.Length > 0 ? s : null;
}
