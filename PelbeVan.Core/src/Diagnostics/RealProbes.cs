/*
 * Runs the live network probes behind IConnectionProbes; a ping gives its round-trip in
 * milliseconds, or null when no reply comes back within one second.
 */
using System.Net;
using System.Net.NetworkInformation;
using PelbeVan.Core.Diagnostics.Adapters;

namespace PelbeVan.Core.Diagnostics
{
    /// <summary>Боевые исполнители зондов.</summary>
    public sealed class RealProbes : IConnectionProbes
    {
        public async Task<double?> PingAsync(string host, CancellationToken ct)
        {
            try
            {
                using var p = new Ping();
                // WaitAsync lets the token stop the wait early; that cancellation is rethrown,
                // while any other failure yields null like a lost reply.
                var r = await p.SendPingAsync(host, 1000).WaitAsync(ct).ConfigureAwait(false);
                return r.Status == IPStatus.Success ? (double?)r.RoundtripTime : null;
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        public Task<DnsBenchResult> DnsAsync(string name, IPAddress server, CancellationToken ct)
            => new DnsBenchmark().MeasureAsync(name, server, null, 1, 2000, ct);

        public Task<int> PathMtuAsync(string host, CancellationToken ct)
            => MtuDetector.DetectAsync(host, ct, 576, 1500);
    }
}
