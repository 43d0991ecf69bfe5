namespace PelbeVan.Core.Traffic;

/// <summary>
/// One tick of the traffic meter: every app seen this session with its current rates, whether
/// the source runs, and how many events the source has lost.
/// </summary>
public sealed record TrafficSnapshot(DateTime TimeUtc, IReadOnlyList<AppTraffic> Apps, bool Running, long EventsLost)
{
    /// <summary>Upload rate in bit/s over the apps that have not exited.</summary>
    public double TotalSendBps => Apps.Where(a => !a.Exited).Sum(a => a.SendBps);

    /// <summary>Download rate in bit/s over the apps that have not exited.</summary>
    public double TotalRecvBps => Apps.Where(a => !a.Exited).Sum(a => a.RecvBps);
}
