/*
 * Reports whether the machine has a usable upstream network and which IPv4 gateway it uses,
 * rescanning all network interfaces on each call. It forwards the platform's address and
 * availability notifications through one parameterless Changed event. The constructor subscribes
 * to those static events and Dispose removes them, and both queries return false or null instead
 * of throwing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelbeVan.Core.Live;

/// <summary>Production <see cref="INetworkState"/> over <see cref="NetworkInterface"/> and
/// <see cref="NetworkChange"/>. Queries are exception-defended.</summary>
public sealed class SystemNetworkState : INetworkState, IDisposable
{
    public event Action? Changed;

    public SystemNetworkState()
    {
        NetworkChange.NetworkAddressChanged += OnChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailability;
    }

    private void OnChanged(object? s, EventArgs e) => Changed?.Invoke();
    private void OnAvailability(object? s, NetworkAvailabilityEventArgs e) => Changed?.Invoke();

    /// <summary>True when there is at least one non-loopback, non-tunnel interface that is Up and
    /// bound to a gateway.</summary>
    public bool IsConnected()
    {
        try
        {
            // IPv6 gateways count here, unlike in DefaultGateway, so an IPv6-only link reports
            // connected while DefaultGateway can still return null.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)
                                                                 && !g.Address.Equals(IPAddress.IPv6Any)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>First IPv4 gateway among Up non-loopback adapters (non-virtual preferred).
    /// <c>null</c> - no upstream gateway.</summary>
    public string? DefaultGateway()
    {
        try
        {
            // firstAny takes the first gateway from any Up non-loopback adapter, and firstReal
            // takes the first one whose description or name contains none of the virtual keywords.
            // Example: a VPN adapter listed before Ethernet fills only firstAny, Ethernet fills
            // firstReal, and Ethernet's gateway is returned.
            string? firstReal = null, firstAny = null;
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var gw = n.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                                                                && !a.Equals(IPAddress.Any));
                if (gw is null) continue;
                firstAny ??= gw.ToString();
                var label = (n.Description + " " + n.Name).ToLowerInvariant();
                if (new[] { "virtual", "vpn", "tap", "wintun", "wireguard", "hyper-v", "vethernet",
                            "tailscale", "zerotier" }.Any(label.Contains)) continue;
                firstReal ??= gw.ToString();
            }
            return firstReal ?? firstAny;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Without this, the static NetworkChange events keep a reference to this instance and keep
        // raising Changed.
        NetworkChange.NetworkAddressChanged -= OnChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailability;
    }
}
