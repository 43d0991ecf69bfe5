using System.Text.Json;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Sets the TCP auto-tuning profile's Local Auto-Tuning Level back to <c>Normal</c>.
///
/// This is a REPAIR probe — applied only when the level is not already Normal. The state is read
/// via <c>Get-NetTCPSetting</c> on the <c>InternetCustom</c> profile.
/// </summary>
public sealed class TcpAutoTuningTweak : Tweak
{
    private const string Profile = "InternetCustom";
    private const string MemoKey = "tcp.state";

    public TcpAutoTuningTweak(TweakInfo info) : base(info) { }

    /// <summary>The TCP state, taken from the memo when present, otherwise read once and memoized.</summary>
    public static Task<TcpStackTweak.TcpState?> ReadMemoAsync(TweakContext ctx) => ReadAsync(ctx);

    /// <summary>Forgets the memo, so the next probe reads Windows again (after our own applies).</summary>
    public static void Forget(TweakContext ctx) => ctx.Memo.Remove(MemoKey);

    private static async Task<TcpStackTweak.TcpState?> ReadAsync(TweakContext ctx)
    {
        // A memoized null from a failed read is returned as null, so the read is not retried until
        // Forget or ApplyAsync clears the memo.
        if (ctx.Memo.TryGetValue(MemoKey, out var memo))
            return memo as TcpStackTweak.TcpState;
        var state = await TcpStackTweak.ReadAsync(ctx).ConfigureAwait(false);
        ctx.Memo[MemoKey] = state;
        return state;
    }

    public static bool IsNormal(TcpStackTweak.TcpState s)
        => s.AutoTuning.Equals("Normal", StringComparison.OrdinalIgnoreCase);

    public override async Task<bool> IsSupportedAsync(TweakContext ctx)
    {
        bool ok = IsSupported(ctx.Facts);
        // The tweak is unsupported when the state can't be read; this read also fills the memo
        // that IsAppliedAsync and Advise use.
        if (ok) ok = await ReadAsync(ctx).ConfigureAwait(false) is not null;
        return ok;
    }

    /// <summary>Nothing to repair (already Normal) counts as applied.</summary>
    public override async Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var s = await ReadAsync(ctx).ConfigureAwait(false);
        return s is not null && IsNormal(s);
    }

    public override async Task ApplyAsync(TweakContext ctx)
    {
        // Drop the memo and read live, so the undo payload holds the current value and not an
        // earlier probe's.
        ctx.Memo.Remove(MemoKey);
        var s = await TcpStackTweak.ReadAsync(ctx).ConfigureAwait(false)
                ?? throw new LocalizedException(Text.Of("Tcp.ReadFailed"));

        // Return before AddUndo, so a no-op leaves no journal entry.
        if (IsNormal(s)) return;         // nothing to repair, nothing to record

        // The prior state is journaled before Set-NetTCPSetting runs, so a failed set still has
        // it. Extra carries all three fields, though only AutoTuning changes.
        ctx.AddUndo(new UndoRecord
        {
            Kind = "nettcp",
            Target = Profile,
            Name = nameof(TcpStackTweak.TcpState.AutoTuning),
            Extra = JsonSerializer.Serialize(s),
        });

        var result = await ctx.Shell.RunPowerShellAsync(
            "Set-NetTCPSetting -SettingName " + Profile + " -AutoTuningLevelLocal Normal",
            ctx.Ct).ConfigureAwait(false);
        // Cleared whether or not the set worked, so the next probe reads Windows again.
        ctx.Memo.Remove(MemoKey);
        if (!result.Ok)
            throw new LocalizedException(Text.Of("Tcp.SetFailed", result.ErrorSummary));
    }

    /// <summary>Shown either way: an all-clear when the level is Normal or unknown, a repair note otherwise.</summary>
    public override TweakAdvice Advise(PcNetContext pc, TweakContext ctx)
    {
        // Only the memo is read here, never the shell; with no memo yet the all-clear is shown.
        var s = ctx.Memo.TryGetValue(MemoKey, out var v) ? v as TcpStackTweak.TcpState : null;
        return s is not { } cur || IsNormal(cur)
            ? new TweakAdvice(Recommended: true, Text.Of("Advice.AutoTuning.Ok"))
            : new TweakAdvice(Recommended: true, Text.Of("Advice.AutoTuning.Repair", cur.AutoTuning));
    }
}
