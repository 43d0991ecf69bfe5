using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// <c>net.wifi</c> — Wi-Fi rides along with a warning, because Windows priority cannot lower WLAN
/// background traffic and 802.11 power saving is radio behavior WMI can't set. It grants nothing —
/// the throughput problem is real, but the fix is a cable.
/// </summary>
public sealed class WifiLever : ISessionLever
{
    public const string LeverId = "net.wifi";
    private readonly ISystemFacts _facts;
    public WifiLever(ISystemFacts facts) => _facts = facts;
    public string Id => LeverId;
    public LeverDomain Domain => LeverDomain.Connection;
    public bool Pending => false;

    /// <summary>
    /// An adapter counts as Wi-Fi when its Type contains "Wireless", in any letter case.
    /// </summary>
    public bool OnWifi() => _facts.GetAdapters().ActivePhysical().Any(a => a.Type.Contains("Wireless", StringComparison.OrdinalIgnoreCase));

    public Task<LeverResult> ApplyAsync(SessionContext ctx, CancellationToken ct = default)
    {
        try
        {
            // Every branch is a Skip, so this lever never changes anything. No active physical
            // adapter gives NoNetwork before the Wi-Fi check.
            return Task.FromResult(_facts.GetAdapters().ActivePhysical().ToList().Count == 0
                ? LeverResult.Skip(Id, Text.Of("Lever.net.NoNetwork"))
                // The Advice line doubles as the marker: an advice-only lever must never render INACTIVE.
                : OnWifi() ? LeverResult.Skip(Id, Text.Of("Lever.net.wifi.AdviceOnly"))
                : LeverResult.Skip(Id, Text.Of("Lever.net.wifi.Cable")));
        }
        catch (Exception e) { return Task.FromResult(LeverResult.Fail(Id, e.ToText())); }
    }

    /// <summary>
    /// Nothing is ever applied, so restore always reports Gone.
    /// </summary>
    public Task<LeverResult> RestoreAsync(CancellationToken ct = default) => Task.FromResult(LeverResult.Gone(Id));
}
