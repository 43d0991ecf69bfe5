using System.Net;

namespace PelbeVan.Core.Live;

/// <summary>State of the network connection.</summary>
public interface INetworkState
{
    bool IsConnected();
    string? DefaultGateway();
    event Action? Changed;
}

/// <summary>Pings an address; <c>null</c> if no answer came.</summary>
/// <remarks>Returns null on timeout and on any ping exception.</remarks>
public interface IPinger
{
    /// <summary>
    /// timeoutMs is in milliseconds; no reply within it gives null.
    /// </summary>
    Task<double?> PingAsync(IPAddress address, int timeoutMs, CancellationToken ct);
}
