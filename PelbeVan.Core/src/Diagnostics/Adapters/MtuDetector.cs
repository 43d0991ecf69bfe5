using System.Net.NetworkInformation;

namespace PelbeVan.Core.Diagnostics.Adapters;

/// <summary>
/// Path MTU by binary search with don't-fragment pings: a reply raises the floor, "packet too
/// big" or silence lowers the ceiling. Each size is tried twice, so one lost ping is not read as
/// too big.
/// </summary>
public static class MtuDetector
{
    private const int Headers = 28; // IPv4 + ICMP
    private const int TimeoutMs = 1000;

    /// <returns>The largest size that passed, or 0 when none did.</returns>
    public static async Task<int> DetectAsync(string host, CancellationToken ct, int min = 576, int max = 1500)
    {
        if (!await PassesAsync(host, min, ct).ConfigureAwait(false)) return 0;
        int lo = min, hi = max;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (await PassesAsync(host, mid, ct).ConfigureAwait(false)) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    private static async Task<bool> PassesAsync(string host, int size, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var p = new Ping();
                var r = await p.SendPingAsync(host, TimeoutMs, new byte[size - Headers],
                    new PingOptions { DontFragment = true }).WaitAsync(ct).ConfigureAwait(false);
                if (r.Status == IPStatus.Success) return true;
                if (r.Status == IPStatus.PacketTooBig) return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (PingException) { }
        }
        return false;
    }
}
