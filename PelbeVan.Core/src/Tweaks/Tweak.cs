using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// A single tweak: probe it, turn it on, and reverse it. Identity, category, risk, undo
/// support, and OS gate live in <see cref="TweakInfo"/>; the per-page advice hook is <see cref="Advisor"/>.
/// </summary>
public abstract class Tweak
{
    protected Tweak(TweakInfo info) => Info = info;

    public TweakInfo Info { get; }

    /// <summary>Reads real state — never cached, so a live change shows at once.</summary>
    public abstract Task<bool> IsAppliedAsync(TweakContext ctx);

    /// <summary>Turns the thing on. Implementations must use <see cref="TweakContext.SetRegistry"/> or <see cref="TweakContext.AddUndo"/>.</summary>
    public abstract Task ApplyAsync(TweakContext ctx);

    /// <summary>The sync gate: Windows, at or above the minimum build.</summary>
    public virtual bool IsSupported(ISystemFacts facts) => facts.IsWindows && !(facts.WindowsBuild < Info.MinBuild);

    /// <summary>Defaults to <see cref="IsSupported"/>; overridden for a build gate that needs an async shell read.</summary>
    public virtual Task<bool> IsSupportedAsync(TweakContext ctx) => Task.FromResult(IsSupported(ctx.Facts));

    /// <summary>Per-page copy and Show/Hide against the <see cref="TweakContext"/> (memoized network probes).</summary>
    public Func<PcNetContext, TweakContext, TweakAdvice?>? Advisor { get; init; }

    /// <summary>
    /// With no Advisor set, the result is null.
    /// </summary>
    public virtual TweakAdvice? Advise(PcNetContext pc, TweakContext ctx) => Advisor?.Invoke(pc, ctx);

    public const string OffPrefix = "off.";

    /// <summary>True when this tweak can be turned back OFF.</summary>
    public virtual bool CanTurnOff => false;

    /// <summary>Reverses (a working <see cref="ApplyAsync"/>) — overridden per tweak.</summary>
    public virtual Task TurnOffAsync(TweakContext ctx) => throw new NotSupportedException();

    /// <summary>
    /// "net.tcpstack" becomes "off.net.tcpstack", keeping OFF entries apart from apply entries in
    /// the journal.
    /// </summary>
    public static string OffJournalId(string id) => OffPrefix + id;
}
