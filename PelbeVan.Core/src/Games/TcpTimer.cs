using System.Diagnostics;

using System.Net;

using System.Net.Sockets;

namespace PelbeVan.Core.Games;

/// <summary>Times a TCP connect handshake — connect + SYN/SYN-ACK, no data.</summary>
/// <remarks>
/// This is deliberately not ICMP: a provider edge drops or rate-limits pings to its own
/// infrastructure, so a ping measurement reads as 100% loss on a perfectly good link. A completed
/// TCP handshake needs a listener to answer, which the game ports are, and needs no elevated
/// privileges, which ICMP demands.
/// </remarks>
public sealed class TcpTimer : ITcpTimer
{
    public async Task<double?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            // IPv4 is preferred and any other family is the fallback. An empty lookup returns
            // null, which counts as a lost sample.
            IPAddress? address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                                 ?? addresses.FirstOrDefault();
            if (address is null) return null;

            using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;

            // The linked source lets both the per-attempt timeout and the caller's token abort the
            // connect.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            // The stopwatch starts after DNS and socket setup, so only the handshake is timed.
            var sw = Stopwatch.StartNew();
            await socket.ConnectAsync(address, port, cts.Token).ConfigureAwait(false);
            double ms = sw.Elapsed.TotalMilliseconds;

            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                /* closing is best-effort */
            }

            return ms;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown. A timeout cancels just the linked source
            // and falls through to a lost sample.
            throw;
        }
        catch
        {
            // Any other failure, such as a refused connection, is reported as a lost sample rather
            // than an error.
            return null;
        }
    }
}
