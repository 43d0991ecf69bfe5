using PelbeVan.Core.Models;

namespace PelbeVan.Core.Traffic;

/// <summary>Kind of application in the traffic view.</summary>
public enum AppKind
{
    /// <summary>A normal program.</summary>
    Program,
    /// <summary>Service host process (<c>svchost.exe</c>).</summary>
    Service,
    /// <summary>The system itself (<c>System</c>, drivers).</summary>
    System,
}

/// <summary>Unit for displaying rates.</summary>
public enum RateUnit { Kbps, Mbps }

/// <summary>One app's traffic: rates in bit/s over the smoothing window, session totals in bytes.</summary>
public sealed record AppTraffic(AppIdentity App, double SendBps, double RecvBps, long SessionSent, long SessionReceived, bool Exited)
{
    public double TotalBps => SendBps + RecvBps;
    public long SessionTotal => SessionSent + SessionReceived;
}
