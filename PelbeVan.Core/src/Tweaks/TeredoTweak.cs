/*
 * Sets the Teredo tunnel type with PowerShell and reads it back, checking the reply against a
 * fixed list of type names. ReadAsync caches the type, or null for a failed or unknown reply, in
 * ctx.Memo, and the support and applied checks share that cached value. Applying writes Disabled
 * and turning off writes Default, and each write first records the prior type as undo.
 */
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// تنظیم نوع تونل Teredo با Set-NetTeredoConfiguration. اعمال = Disabled؛ خاموش‌کردن = بازگشت به Default.
/// </summary>
public sealed class TeredoTweak : Tweak
{
    public const string UndoKind = "teredo"; // Extra = نوع قبلی

    private const string MemoKey = "teredo.type";
    /// <summary>
    /// These are the only type names accepted from the read, compared ignoring case.
    /// </summary>
    private static readonly string[] Types =
        ["Default", "Disabled", "Client", "Enterpriseclient", "Server", "Natawareclient", "Automatic"];

    public TeredoTweak(Models.TweakInfo info) : base(info) { }

    public static bool IsValidType(string? s) => s is not null && Types.Contains(s, StringComparer.OrdinalIgnoreCase);

    private static async Task<string?> ReadAsync(TweakContext ctx)
    {
        // A cached null is returned as well, so a failed read is not retried until the memo entry
        // is removed.
        if (ctx.Memo.TryGetValue(MemoKey, out var o)) return o as string;
        var r = await ctx.Shell.RunPowerShellAsync("\"$((Get-NetTeredoConfiguration).Type)\"", ctx.Ct).ConfigureAwait(false);
        var t = r.Ok ? r.Output.Trim() : null;
        // An unknown reply or a failed command becomes null, which makes IsSupportedAsync return
        // false.
        if (!IsValidType(t)) t = null; // پاسخ ناشناس ← null
        ctx.Memo[MemoKey] = t;
        return t;
    }

    public static string SetScript(string type) =>
        "Set-NetTeredoConfiguration -Type " + Ps.Q(type) + " -ErrorAction Stop";

    public override async Task<bool> IsSupportedAsync(TweakContext ctx) =>
        IsSupported(ctx.Facts) && await ReadAsync(ctx).ConfigureAwait(false) is not null;

    // اعمال‌شده = نوع فعلی Disabled است.
    public override async Task<bool> IsAppliedAsync(TweakContext ctx) =>
        string.Equals(await ReadAsync(ctx).ConfigureAwait(false), "Disabled", StringComparison.OrdinalIgnoreCase);

    public override Task ApplyAsync(TweakContext ctx) => WriteAsync(ctx, "Disabled");

    public override bool CanTurnOff => true;
    /// <summary>
    /// Turning off always writes Default, not the type saved in the undo record.
    /// </summary>
    public override Task TurnOffAsync(TweakContext ctx) => WriteAsync(ctx, "Default");

    private static async Task WriteAsync(TweakContext ctx, string type)
    {
        // The cache is dropped so the prior type comes from a fresh read.
        ctx.Memo.Remove(MemoKey);
        var prior = await ReadAsync(ctx).ConfigureAwait(false)
                    ?? throw new LocalizedException(Text.Of("Adv.ReadFailed"));
        // An undo record is added on every write, even when the prior type already equals the
        // target.
        ctx.AddUndo(new Models.UndoRecord { Kind = UndoKind, Extra = prior });
        var r = await ctx.Shell.RunPowerShellAsync(SetScript(type), ctx.Ct).ConfigureAwait(false);
        // The cache is cleared whether the set command succeeded or failed.
        ctx.Memo.Remove(MemoKey);
        if (!r.Ok) throw new LocalizedException(Text.Of("Adv.SetFailed", r.ErrorSummary));
    }
}
