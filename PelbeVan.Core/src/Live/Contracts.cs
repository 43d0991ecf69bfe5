using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVan.Core.Live;

/// <summary>Result of a single probe of one target within a single tick.</summary>
/// <param name="RttMs">RTT in milliseconds; <c>null</c> = no response / lost.</param>
public sealed record ProbeResult(string Address, TargetRole Role, double? RttMs);

/// <summary>A telemetry tick: the results of all targets for one tick.</summary>
public sealed record LiveTick(DateTime TimeUtc, IReadOnlyList<ProbeResult> Results, string? Gateway,
                              TickFlags Flags = TickFlags.None)
{
    public IEnumerable<ProbeResult> Public => Results.Where(r => r.Role == TargetRole.Public);
    /// <summary>
    /// AllPublicLost checks this first because All() is true on an empty set. Without it, a tick
    /// with no public targets would count as an outage.
    /// </summary>
    public bool HasPublic => Results.Any(r => r.Role == TargetRole.Public);

    /// <summary>Minimum RTT over alive public targets. <c>null</c> - all public are silent.</summary>
    public double? BestPublicMs
    {
        get
        {
            // Starts as null so the result stays null when no public target answered. For public
            // RTTs 40, lost and 25 it gives 25.
            double? best = null;
            foreach (var r in Results)
                if (r.Role == TargetRole.Public && r.RttMs is { } ms && (best is null || ms < best))
                    best = ms;
            return best;
        }
    }

    /// <summary>All public targets were silent - a "public network" outage, not one site's fault.</summary>
    public bool AllPublicLost => HasPublic && Public.All(r => r.RttMs is null);

    /// <summary>
    /// Null when no gateway-role result exists in this tick.
    /// </summary>
    public ProbeResult? GatewayResult => Results.FirstOrDefault(r => r.Role == TargetRole.Gateway);
    public bool IsSettling => Flags.HasFlag(TickFlags.Settling);
    public bool IsNoNetwork => Flags.HasFlag(TickFlags.NoNetwork);
}

/// <summary>A single record of an episode.</summary>
public sealed record LiveEvent
{
    /// <summary>
    /// A copy made with a `with` expression keeps this Id, for example when setting EndUtc.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public LiveEventKind Kind { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime? EndUtc { get; init; }
    public OutageScope Scope { get; init; }
    public double? PeakMs { get; init; }
    public double? BaselineMs { get; init; }
    public double? LossPct { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// An ongoing event is measured up to nowUtc, so the value keeps growing until EndUtc is set.
    /// </summary>
    public TimeSpan Duration(DateTime nowUtc) => (EndUtc ?? nowUtc) - StartUtc;
    /// <summary>
    /// Derived from EndUtc, so it is left out of JSON and recomputed after reading.
    /// </summary>
    [JsonIgnore]
    public bool IsOngoing => EndUtc is null;
}

/// <summary>What happened to an event.</summary>
public sealed record EventChange(LiveEvent Event, EventPhase Phase);
