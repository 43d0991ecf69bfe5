// Stand-in for a public DNS resolver, for tests only: a UDP responder on 127.0.0.1 that answers
// each A query with its own id and question, an A record of 127.0.0.1, after a set delay and with
// a set response code (0 = NOERROR; 2 = SERVFAIL makes a failing resolver).
using System.Net;
using System.Net.Sockets;

namespace PelbeVan.Stubs;

public sealed class LocalDnsResponder : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();
    private readonly TimeSpan _delay;
    private readonly byte _rcode;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public LocalDnsResponder(TimeSpan delay = default, byte rcode = 0)
    {
        _delay = delay;
        _rcode = rcode;
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_stop.Token); } catch { return; }
            _ = Task.Run(async () =>
            {
                var reply = Answer(r.Buffer);
                if (reply is null) return;
                try
                {
                    if (_delay > TimeSpan.Zero) await Task.Delay(_delay, _stop.Token);
                    await _udp.SendAsync(reply, r.RemoteEndPoint, _stop.Token);
                }
                catch { }
            });
        }
    }

    private byte[]? Answer(byte[] q)
    {
        if (q.Length < 17) return null;
        // The question ends after its labels' zero byte plus QTYPE and QCLASS.
        var end = 12;
        while (end < q.Length && q[end] != 0) end += q[end] + 1;
        end += 5;
        if (end > q.Length) return null;
        var ok = _rcode == 0;
        var a = new List<byte>
        {
            q[0], q[1], (byte)(0x80 | (q[2] & 0x01)), (byte)(0x80 | _rcode),
            0, 1, 0, (byte)(ok ? 1 : 0), 0, 0, 0, 0,
        };
        a.AddRange(q[12..end]);
        if (ok) a.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1]);
        return a.ToArray();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
