using System.Net;
using PelbeVan.Core.Live;

namespace PelbeVan.Core.Tests.Live;

/// <summary>A clock the test moves by hand.</summary>
public sealed class TestClock(DateTime start)
{
    public DateTime Now { get; set; } = start;
    public DateTime Read() => Now;
}

/// <summary>Answers every ping with a fixed RTT, or nothing for the addresses set silent.</summary>
public sealed class FakePinger : IPinger
{
    public double RttMs { get; set; } = 20;
    public HashSet<string> Silent { get; } = [];
    public int Calls;

    public Task<double?> PingAsync(IPAddress address, int timeoutMs, CancellationToken ct)
    {
        Interlocked.Increment(ref Calls);
        return Task.FromResult<double?>(Silent.Contains(address.ToString()) ? null : RttMs);
    }
}

public sealed class FakeNetwork : INetworkState
{
    public bool Connected { get; set; } = true;
    public string? Gateway { get; set; } = "127.0.0.2";
    public event Action? Changed;
    public bool IsConnected() => Connected;
    public string? DefaultGateway() => Gateway;
    public void RaiseChanged() => Changed?.Invoke();
}
