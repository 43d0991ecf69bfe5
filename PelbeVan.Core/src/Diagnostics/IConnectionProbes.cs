using System.Net;

namespace PelbeVan.Core.Diagnostics;

/// <summary>Network probes.</summary>
public interface IConnectionProbes
{
    /// <summary>`null` if the answer did not come.</summary>
    Task<double?> PingAsync(string host, CancellationToken ct);

    /// <summary>
    /// Takes the resolver explicitly, so one name can be timed against several servers.
    /// </summary>
    Task<DnsBenchResult> DnsAsync(string name, IPAddress server, CancellationToken ct);

    /// <summary>Path MTU.</summary>
    Task<int> PathMtuAsync(string host, CancellationToken ct);
}
