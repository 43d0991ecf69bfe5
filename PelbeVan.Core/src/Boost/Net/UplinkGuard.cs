/*
 * Decides which applications get an upload speed cap, based on measured uplink speed and live
 * per-application send rates. UploadRules derives thresholds from the newest usable speed test, or
 * falls back to fixed values when there is none. Each pass calls Decide with the previous
 * UploadState. Decide returns a new state and cap actions, but the new state does not yet record
 * those caps. The caller applies the actions and then records the outcome with Confirm, the shape
 * that UploadTickResult carries.
 */
using System.Collections.Immutable;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Boost.Net;

/// <summary>Что исходящего заслуживает потолка.</summary>
public sealed record UploadRules(
    double HeavyBps, double? LoadBps, double? BudgetBps, ulong FixedCapBps, bool Fallback)
{
    /// <summary>
    /// Example: an uplink of 20e6 gives HeavyBps 3e6, LoadBps 12e6 and a budget of 10e6.
    /// </summary>
    public const double LoadShare = 0.6, HeavyShare = 0.15, BudgetShare = 0.5;
    public const double MinHeavyBps = 1e6;      // 1 Мбит/с
    public const double FallbackHeavyBps = 3e6; // теста нет: порог завышен
    public const ulong FallbackCapBps = 2_000_000;
    public const int MaxLimited = 5;
    /// <summary>
    /// Sustain is how long a condition must hold before capping. Grace is how long a dip below a
    /// threshold is ignored before its clock resets.
    /// </summary>
    public static readonly TimeSpan Sustain = TimeSpan.FromSeconds(20), Grace = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaxTestAge = TimeSpan.FromDays(30);

    /// <summary>
    /// A null, NaN or sub-256 kbit/s uplink fails the pattern, and infinity fails IsFinite. Either
    /// way the result is the fallback rules, with no load or budget and a fixed cap.
    /// </summary>
    public static UploadRules For(double? uplinkBps) =>
        uplinkBps is not (>= 256e3 and var up) || !double.IsFinite(up)
            ? new UploadRules(FallbackHeavyBps, null, null, FallbackCapBps, true)
            : new UploadRules(Math.Max(MinHeavyBps, HeavyShare * up), LoadShare * up, BudgetShare * up, 0, false);

    /// <summary>
    /// Picks the newest test with positive upload, at most 30 days old and at most 5 minutes in the
    /// future, converted from Mbit/s to bit/s. Returns null when no test qualifies.
    /// </summary>
    public static double? UplinkFrom(IEnumerable<SpeedTestRecord> history, DateTimeOffset now) =>
        history.Where(r => r.UpMbps > 0 && now - r.AtUtc <= MaxTestAge && r.AtUtc <= now + TimeSpan.FromMinutes(5))
            .OrderByDescending(r => r.AtUtc).Select(r => (double?)(r.UpMbps * 1e6)).FirstOrDefault();

    /// <summary>
    /// Splits the budget evenly and rounds down to whole kbit/s, within 256 kbit/s and 1 Gbit/s. A
    /// budget of 10e6 over 3 apps gives 3,333,000. Without a budget, the fixed cap is used whatever
    /// the count.
    /// </summary>
    public ulong CapFor(int count) => (ulong)Math.Clamp(
        Math.Floor((BudgetBps is { } b ? b / Math.Max(1, count) : FixedCapBps) / 1000) * 1000, 256_000, 1e9);
}

/// <summary>Состояние, которое Decide переносит между проходами.</summary>
public sealed record UploadState(
    ImmutableDictionary<string, DateTime> HeavySince,
    ImmutableDictionary<string, DateTime> HeavyLast,
    DateTime? LoadSince,
    DateTime? LoadLast,
    ImmutableDictionary<string, ulong> Limited,
    ImmutableHashSet<string> Failed)
{
    /// <summary>
    /// The comparers ignore case, and later SetItem and Add calls keep them, so executable names
    /// match regardless of case.
    /// </summary>
    public static UploadState Empty { get; } = new(
        ImmutableDictionary.Create<string, DateTime>(StringComparer.OrdinalIgnoreCase),
        ImmutableDictionary.Create<string, DateTime>(StringComparer.OrdinalIgnoreCase), null, null,
        ImmutableDictionary.Create<string, ulong>(StringComparer.OrdinalIgnoreCase),
        ImmutableHashSet.Create<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// SetItem overwrites, so a tightened cap replaces the older one. Entries are only added here,
    /// never removed.
    /// </summary>
    public UploadState Confirm(IEnumerable<UploadLimitAction> applied, IEnumerable<string> failed)
    {
        var limited = Limited;
        foreach (var a in applied) limited = limited.SetItem(a.Exe, a.BitsPerSecond);
        var failedSet = Failed;
        foreach (var f in failed) failedSet = failedSet.Add(f);
        return this with { Limited = limited, Failed = failedSet };
    }
}

public static class UploadDecider
{
    public static (UploadState State, IReadOnlyList<UploadLimitAction> Actions) Decide(
        UploadState state, UploadInput input, UploadRules rules, Func<string, bool> excluded)
    {
        var now = input.NowUtc;
        var heavySince = state.HeavySince;
        var heavyLast = state.HeavyLast;

        // Processes sharing an executable name are summed into one rate.
        var rates = input.Apps.GroupBy(a => a.Exe, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.SendBps), StringComparer.OrdinalIgnoreCase);
        foreach (var (exe, bps) in rates)
        {
            if (bps >= rules.HeavyBps)
            {
                // The first time stays fixed while the app remains heavy, so the Sustain clock
                // keeps running.
                if (!heavySince.ContainsKey(exe)) heavySince = heavySince.SetItem(exe, now);
                heavyLast = heavyLast.SetItem(exe, now);
            }
        }
        // An app that is missing or below the threshold loses its clock only after more than Grace
        // since it was last heavy. NaN rates count as below.
        foreach (var exe in heavySince.Keys.ToList())
        {
            if (!rates.TryGetValue(exe, out var cur) || !(cur >= rules.HeavyBps))
            {
                if (!heavyLast.TryGetValue(exe, out var last) || now - last > UploadRules.Grace)
                {
                    heavySince = heavySince.Remove(exe);
                    heavyLast = heavyLast.Remove(exe);
                }
            }
        }

        var loadSince = state.LoadSince;
        var loadLast = state.LoadLast;
        // Fallback rules have no LoadBps, so the total-load gate below is skipped.
        if (rules.LoadBps is { } lb)
        {
            if (input.TotalSendBps >= lb)
            {
                loadSince ??= now;
                loadLast = now;
            }
            else if (loadLast is { } last && now - last > UploadRules.Grace)
            {
                loadSince = null;
                loadLast = null;
            }
        }
        var next = state with { HeavySince = heavySince, HeavyLast = heavyLast, LoadSince = loadSince, LoadLast = loadLast };

        // With a load rule, capping waits until total upload has stayed high for at least Sustain.
        if (rules.LoadBps is not null && (loadSince is not { } ls || now - ls < UploadRules.Sustain))
            return (next, Array.Empty<UploadLimitAction>());

        // Candidates are apps heavy for at least Sustain that are not excluded, protected,
        // invalid, already capped or refused. The fastest come first, up to MaxLimited caps in
        // total.
        var candidates = heavySince.Where(kv => now - kv.Value >= UploadRules.Sustain).Select(kv => kv.Key)
            .Where(e => !excluded(e) && !NetProtection.IsProtected(e, null) && AppLimiter.IsValidExe(e)
                && !state.Limited.ContainsKey(e) && !state.Failed.Contains(e))
            .OrderByDescending(e => rates.GetValueOrDefault(e)).ThenBy(e => e, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, UploadRules.MaxLimited - state.Limited.Count)).ToList();
        if (candidates.Count == 0) return (next, Array.Empty<UploadLimitAction>());

        // Keeps only apps the worst-case cap would slow by more than 10%. With a 10e6 budget, 1
        // capped app and 2 candidates, the cap is 3,333,000. So an app at 3.5e6 is dropped (0.9 ×
        // 3.5e6 = 3.15e6), while one at 5e6 stays.
        var keep = candidates.Where(e => rules.CapFor(state.Limited.Count + candidates.Count) < rates.GetValueOrDefault(e) * 0.9).ToList();
        if (keep.Count == 0) return (next, Array.Empty<UploadLimitAction>());

        // Recomputed for the kept apps only, so this cap is never lower than the one used to
        // filter them.
        var cap = rules.CapFor(state.Limited.Count + keep.Count);
        var actions = keep.Select(e => new UploadLimitAction(e, cap)).ToList();
        // Already capped apps are tightened to the new cap, never loosened.
        actions.AddRange(state.Limited.Where(kv => cap < kv.Value).Select(kv => new UploadLimitAction(kv.Key, cap)));
        return (next, actions);
    }
}

/// <summary>Итог одного прохода: что ушло в Лимитер и что ему отказали.</summary>
public sealed record UploadTickResult(
    IReadOnlyList<UploadLimitAction> Applied, IReadOnlyList<string> Failed)
{
    /// <summary>
    /// Stands for a pass in which nothing was applied and nothing failed.
    /// </summary>
    public static UploadTickResult None { get; } = new([], []);
}
