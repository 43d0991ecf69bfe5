/*
 * Turns off ECN and TCP timestamps in the InternetCustom TCP setting with one Set-NetTCPSetting
 * call. The checks use the state from TcpAutoTuningTweak.ReadMemoAsync, while ApplyAsync calls
 * TcpAutoTuningTweak.Forget and then reads through TcpStackTweak.ReadAsync before writing. The
 * whole prior state is serialized to JSON as the undo record.
 */
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// خاموش‌کردن ECN و Timestamps در پروفایل InternetCustom با Set-NetTCPSetting.
/// </summary>
public sealed class TcpOptionsTweak : Tweak
{
    public TcpOptionsTweak(TweakInfo info) : base(info) { }

    /// <summary>
    /// Both must read "Disabled", ignoring case, so ECN Disabled with timestamps Enabled does not
    /// count as off.
    /// </summary>
    private static bool Off(TcpStackTweak.TcpState s) =>
        s.Ecn.Equals("Disabled", StringComparison.OrdinalIgnoreCase) && s.Timestamps.Equals("Disabled", StringComparison.OrdinalIgnoreCase);

    public override async Task<bool> IsSupportedAsync(TweakContext ctx) =>
        IsSupported(ctx.Facts) && await TcpAutoTuningTweak.ReadMemoAsync(ctx).ConfigureAwait(false) is not null;

    public override async Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var s = await TcpAutoTuningTweak.ReadMemoAsync(ctx).ConfigureAwait(false);
        return s is not null && Off(s);
    }

    public override async Task ApplyAsync(TweakContext ctx)
    {
        TcpAutoTuningTweak.Forget(ctx);
        var before = await TcpStackTweak.ReadAsync(ctx).ConfigureAwait(false)
                     ?? throw new LocalizedException(Text.Of("Tcp.ReadFailed"));
        // Already off means no undo record and no command.
        if (Off(before)) return;
        ctx.AddUndo(new UndoRecord
        {
            Kind = "nettcp",
            Target = "InternetCustom",
            Name = "Ecn,Timestamps",
            Extra = System.Text.Json.JsonSerializer.Serialize(before),
        });
        var r = await ctx.Shell.RunPowerShellAsync("Set-NetTCPSetting -SettingName InternetCustom -EcnCapability Disabled -Timestamps Disabled", ctx.Ct).ConfigureAwait(false);
        // Forget runs whether or not the command succeeded, before any failure is thrown.
        TcpAutoTuningTweak.Forget(ctx);
        if (!r.Ok) throw new LocalizedException(Text.Of("Tcp.SetFailed", r.ErrorSummary));
    }
}
