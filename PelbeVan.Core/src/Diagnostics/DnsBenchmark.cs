using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Times plain UDP A-queries against one resolver (the system resolver cannot be pointed at a
/// chosen server). An answer with NOERROR or NXDOMAIN counts; a timeout, any other code or a
/// refused port is a failure.
/// </summary>
public sealed class DnsBenchmark
{
    /// <summary>Names asked when the caller gives none.</summary>
    public static readonly IReadOnlyList<string> DefaultNames =
        ["google.com", "wikipedia.org", "microsoft.com", "cloudflare.com"];

    private readonly int _port;

    /// <param name="port">The resolver's UDP port; 53 unless a test points it elsewhere.</param>
    public DnsBenchmark(int port = 53) => _port = port;

    public async Task<DnsBenchResult> MeasureAsync(string name, IPAddress server,
        IReadOnlyList<string>? names = null, int rounds = 3, int timeoutMs = 2000, CancellationToken ct = default)
    {
        names = names is { Count: > 0 } ? names : DefaultNames;
        var times = new List<double>();
        int queries = 0, failures = 0;
        for (var round = 0; round < Math.Max(1, rounds); round++)
            foreach (var host in names)
            {
                queries++;
                var ms = await QueryAsync(new IPEndPoint(server, _port), host, timeoutMs, ct).ConfigureAwait(false);
                if (ms is { } t) times.Add(t); else failures++;
            }
        times.Sort();
        var median = times.Count == 0 ? 0
            : times.Count % 2 == 1 ? times[times.Count / 2] : (times[times.Count / 2 - 1] + times[times.Count / 2]) / 2;
        return new DnsBenchResult(name, server, median, queries, failures);
    }

    /// <summary>Round trip in ms, or null when no usable answer came.</summary>
    private static async Task<double?> QueryAsync(IPEndPoint server, string host, int timeoutMs, CancellationToken ct)
    {
        var id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        var query = BuildQuery(id, host);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try
        {
            using var udp = new UdpClient(server.AddressFamily);
            udp.Connect(server);
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(query, timeout.Token).ConfigureAwait(false);
            while (true)
            {
                var r = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                var b = r.Buffer;
                // A stray or late packet for another query is skipped; only this id answers.
                if (b.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(b) != id || (b[2] & 0x80) == 0) continue;
                var rcode = b[3] & 0x0F;
                return rcode is 0 or 3 ? sw.Elapsed.TotalMilliseconds : null;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    private static byte[] BuildQuery(ushort id, string host)
    {
        var q = new List<byte>(32 + host.Length);
        q.AddRange([(byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0]); // RD, one question
        foreach (var label in host.TrimEnd('.').Split('.'))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            q.Add((byte)bytes.Length);
            q.AddRange(bytes);
        }
        q.AddRange([0, 0, 1, 0, 1]); // root, QTYPE A, QCLASS IN
        return q.ToArray();
    }
}
