using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Turns the raw diagnostic results into concrete advice - the desktop counterpart of the
/// Telegram report's "Where to optimize" section. Pure logic over a <see cref="ConnectionReport"/>
/// and the tweak list, so it is covered by tests and reusable by any UI.
/// </summary>
public static class OptimizeHints
{
    /// <summary>"Bad" grades: C, D, F - the bands the report warns about.</summary>
    public static bool IsBad(string grade) => grade is "C" or "D" or "F";

    /// <param name="turnedOff">Tweaks the user chose NOT to apply (persisted opt-outs) - they count
    /// as handled, so the hint only counts what is still on the table.</param>
    public static IReadOnlyList<OptimizeHint> From(
        ConnectionReport r, IReadOnlyList<TweakStatus> statuses, bool netLevers, bool uploadOn,
        IReadOnlySet<string>? turnedOff = null)
    {
        // With a null report every finding is skipped, so only the tweak count can still produce a
        // hint.
        var hints = new List<OptimizeHint>();

        var up = r?.LoadUp;
        // The upload hint is suppressed only when network levers and the upload setting are both
        // on, because that remedy is then already in place.
        if (up is not null && IsBad(up.Grade) && !(netLevers && uploadOn))
            hints.Add(new OptimizeHint("upload", HintTarget.GameMode,
                Text.Of("Hint.Upload.Finding", Math.Round(up.AddedMs)),
                Text.Of("Hint.Upload.Action")));

        var down = r?.Load;
        if (down is not null && IsBad(down.Grade))
            hints.Add(new OptimizeHint("download", HintTarget.Box,
                Text.Of("Hint.Download.Finding", Math.Round(down.AddedMs)),
                Text.Of("Hint.Download.Action")));

        // A notably faster resolver is right there - suggest trying it.
        var dns = r?.Dns;
        // Both bars must hold. For example, 30 ms against 18 ms passes (12 ms gap, 30 ≥ 27), but
        // 40 ms against 32 ms fails (8 ms gap).
        if (dns is { CurrentMs: { } cur, BestMs: { } best, BestName: { Length: > 0 } name }
            && cur - best >= 10 && cur >= best * 1.5)
            hints.Add(new OptimizeHint("dns", HintTarget.Optimize,
                Text.Of("Hint.Dns.Finding", Math.Round(cur), name, Math.Round(best)),
                Text.Of("Hint.Dns.Action")));

        var stats = r?.Router?.Stats;
        // Sent > 0 keeps an unprobed router from counting as lossless. A non-null stats implies r
        // is non-null, which makes r! below hold.
        if (stats is { Sent: > 0, LossPercent: >= 1 })
            hints.Add(new OptimizeHint("router", HintTarget.Box,
                Text.Of("Hint.Router.Finding", Math.Round(stats.LossPercent, 1)),
                Text.Of(r!.WiFi ? "Hint.Router.ActionWifi" : "Hint.Router.ActionCable")));

        // Recommended-but-off tweaks - advanced/diagnostic entries don't generate a hint.
        var offCount = statuses.Count(s => s.Supported && !s.Applied && !s.Info.Advanced
            && s.Info.Category == TweakCategory.Network
            && (s.Advice?.Recommended ?? s.Info.Recommended)
            && turnedOff?.Contains(s.Info.Id) != true);
        // Per-tweak advice overrides the static Recommended flag, and persisted opt-outs are never
        // counted.
        if (offCount > 0)
            hints.Add(new OptimizeHint("tweaks", HintTarget.Optimize,
                Text.Of("Hint.Tweaks.Finding", offCount),
                Text.Of("Hint.Tweaks.Action")));

        return hints;
    }
}
