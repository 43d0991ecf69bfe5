using System.Text.RegularExpressions;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Sets advanced driver properties (registry keywords) on the active physical adapters, e.g.
/// *EEE = 0. Each changed property is journaled with its old value; the adapters are restarted
/// once, after the batch (<see cref="TweakContext.AdaptersToRestart"/>). A target of "max" means
/// the driver's largest allowed value.
/// </summary>
public sealed class NicTweak : Tweak
{
    public const string UndoKind = "nicprop";

    private static readonly Regex ValuePattern = new(@"^[A-Za-z0-9_.\-]{1,32}$", RegexOptions.Compiled);

    private static readonly Lazy<HashSet<string>> Known = new(() =>
        TweakCatalog.NicSettings.Concat(TweakCatalog.AdvancedNicSettings)
            .SelectMany(t => t.Settings).Select(s => s.Keyword)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

    public NicTweak(TweakInfo info, NicMedium Medium, bool Baseline,
        IReadOnlyList<(string Keyword, string Value)> Settings,
        Func<PcNetContext, TweakContext, TweakAdvice?>? Advisor, string? OffValue) : base(info)
    {
        this.Medium = Medium;
        this.Baseline = Baseline;
        this.Settings = Settings;
        this.Advisor = Advisor;
        this.OffValue = OffValue;
    }

    public NicMedium Medium { get; }

    /// <summary>Part of the baseline set of adapter settings.</summary>
    public bool Baseline { get; }

    /// <summary>The keywords and the value each is set to when the tweak is ON.</summary>
    public IReadOnlyList<(string Keyword, string Value)> Settings { get; }

    /// <summary>The value written to every keyword when turned OFF; null = cannot be turned off.</summary>
    public string? OffValue { get; }

    /// <summary>Every keyword a NIC tweak of the catalog sets: the only ones undo may write.</summary>
    public static IReadOnlyCollection<string> KnownKeywords => Known.Value;

    public static bool IsKnownKeyword(string? keyword) => keyword is not null && Known.Value.Contains(keyword);

    /// <summary>A plain registry value: it is pasted into a script, quoted.</summary>
    public static bool IsValidValue(string? value) => value is not null && ValuePattern.IsMatch(value);

    /// <summary>Writes one property without restarting the adapter (the caller restarts it once).</summary>
    public static string RestoreScript(string? adapterGuid, string? keyword, string? value) =>
        "$a = Get-NetAdapter | Where-Object { $_.InterfaceGuid -eq " + Ps.Q(adapterGuid ?? "") + " } | Select-Object -First 1; " +
        "if (-not $a) { throw 'adapter not found' }; " +
        "Set-NetAdapterAdvancedProperty -Name $a.Name -AllProperties -RegistryKeyword " + Ps.Q(keyword ?? "") +
        " -RegistryValue " + Ps.Q(value ?? "") + " -NoRestart -ErrorAction Stop";

    public override bool CanTurnOff => OffValue is not null;

    /// <summary>The adapter states this tweak acts on: active, physical, wired only when asked.</summary>
    private async Task<List<NicState>> EligibleAsync(TweakContext ctx)
    {
        var ids = ctx.Facts.GetAdapters().ActivePhysical()
            .Where(a => Medium == NicMedium.Any || a.Type != "Wireless80211")
            .Select(a => a.BracedId()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (await NicReader.ReadAsync(ctx).ConfigureAwait(false)).Where(s => ids.Contains(s.Guid)).ToList();
    }

    /// <summary>Each exposed keyword of the adapter with the value it should get; "max" resolves
    /// to the driver's maximum; a value the driver does not list is left out.</summary>
    private IEnumerable<(NicProperty Property, string Target)> Targets(NicState s, string? value = null)
    {
        foreach (var (keyword, want) in Settings)
        {
            var p = s.Properties.FirstOrDefault(x => string.Equals(x.Keyword, keyword, StringComparison.OrdinalIgnoreCase));
            if (p is null) continue;
            var target = value ?? want;
            if (target == "max") target = p.Max;
            if (!IsValidValue(target)) continue;
            if (p.ValidValues.Count > 0 && !p.ValidValues.Contains(target, StringComparer.OrdinalIgnoreCase)) continue;
            yield return (p, target);
        }
    }

    public override async Task<bool> IsSupportedAsync(TweakContext ctx) =>
        IsSupported(ctx.Facts) && (await EligibleAsync(ctx).ConfigureAwait(false)).Any(s => Targets(s).Any());

    /// <summary>Applied when every exposed keyword on every eligible adapter is at its target.</summary>
    public override async Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var targets = (await EligibleAsync(ctx).ConfigureAwait(false)).SelectMany(s => Targets(s)).ToList();
        return targets.Count > 0 && targets.All(t => string.Equals(t.Property.Value, t.Target, StringComparison.OrdinalIgnoreCase));
    }

    public override Task ApplyAsync(TweakContext ctx) => WriteAsync(ctx, null);

    public override Task TurnOffAsync(TweakContext ctx) => WriteAsync(ctx, OffValue ?? throw new NotSupportedException());

    private async Task WriteAsync(TweakContext ctx, string? value)
    {
        NicReader.Forget(ctx);
        foreach (var s in await EligibleAsync(ctx).ConfigureAwait(false))
        {
            foreach (var (p, target) in Targets(s, value))
            {
                // Already there, or an old value undo could not write back: left alone.
                if (string.Equals(p.Value, target, StringComparison.OrdinalIgnoreCase) || !IsValidValue(p.Value)) continue;
                ctx.AddUndo(new UndoRecord { Kind = UndoKind, Target = s.Guid, Name = p.Keyword, Extra = p.Value });
                // Queued before the write: a half-applied adapter is restarted as well.
                ctx.AdaptersToRestart.Add(s.Guid);
                var r = await ctx.Shell.RunPowerShellAsync(RestoreScript(s.Guid, p.Keyword, target), ctx.Ct).ConfigureAwait(false);
                if (!r.Ok)
                {
                    NicReader.Forget(ctx);
                    throw new LocalizedException(Text.Of("Adv.SetFailed", r.ErrorSummary));
                }
            }
        }
        NicReader.Forget(ctx);
    }
}
