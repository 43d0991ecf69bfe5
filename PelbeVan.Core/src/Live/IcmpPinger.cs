/*
 * Sends one ICMP echo with a 32-byte zeroed payload on a thread-pool task and returns the
 * round-trip time in milliseconds, or null when the reply status is not Success or the send
 * throws.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVan.Core.Live;

/// <summary>Production <see cref="IPinger"/>: ICMP echo via <see cref="Ping"/>. Returns null
/// on timeout or any exception. Never throws.</summary>
public sealed class IcmpPinger : IPinger
{
    private static readonly byte[] Payload = new byte[32];

    public Task<double?> PingAsync(IPAddress address, int timeoutMs, CancellationToken ct)
    {
        // An already-cancelled token returns a cancelled task before any ping is sent.
        if (ct.IsCancellationRequested) return Task.FromCanceled<double?>(ct);
        return Task.Run<double?>(() =>
        {
            try
            {
                using var ping = new Ping();
                var reply = ping.Send(address, timeoutMs, Payload);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
            }
            catch
            {
                return null;
            }
        }, ct);
    }
}
