/*
 * Turns off the ms_tcpip6 binding on eligible network adapters and turns it back on, keeping one
 * undo record for each adapter it changes. Eligible adapters come from ctx.Facts and are filtered
 * to active physical ones with both an IPv4 address and a gateway. Their GUIDs go into a
 * PowerShell read script, and ReadAsync parses its JSON reply into a map from GUID to enabled
 * state that is cached in ctx.Memo. The support and applied checks share that cached map, while
 * WriteAsync drops the cache before and after writing.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// غیرفعال‌کردن اتصال IPv6 (ms_tcpip6) روی کارت‌های فیزیکیِ فعال که IPv4 و درگاه دارند.
/// خاموش‌کردن = Enable-NetAdapterBinding روی همان کارت‌ها.
/// </summary>
public sealed class Ipv6BindingTweak : Tweak
{
    /// <summary>
    /// Each undo record stores the adapter GUID as Target, this component as Name, and the prior
    /// state as "True" or "False" in Extra.
    /// </summary>
    public const string UndoKind = "nicbind";
    public const string Component = "ms_tcpip6";
    private const string MemoKey = "ipv6.bindings";

    public Ipv6BindingTweak(TweakInfo info) : base(info) { }

    /// <summary>کارت‌های فیزیکیِ فعال با IPv4 و درگاه.</summary>
    private static List<AdapterInfo> Eligible(TweakContext ctx) =>
        ctx.Facts.GetAdapters().ActivePhysical().Where(a => !string.IsNullOrEmpty(a.IPv4) && !string.IsNullOrEmpty(a.Gateway)).ToList();

    /// <summary>
    /// Each matching adapter that has the binding yields an object with g (the GUID as a string)
    /// and e (the enabled flag as a bool), and adapters without the binding are skipped.
    /// </summary>
    public static string ReadScript(IEnumerable<string> guids) =>
        $"$ids = @({string.Join(",", guids.Select(Ps.Q))}); " +
        "$res = @(foreach ($a in @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue)) { " +
        "if ($ids -notcontains \"$($a.InterfaceGuid)\") { continue }; " +
        "$b = $a | Get-NetAdapterBinding -ComponentID 'ms_tcpip6' -ErrorAction SilentlyContinue; " +
        "if ($b) { @{ g = \"$($a.InterfaceGuid)\"; e = [bool]$b.Enabled } } }); " +
        "ConvertTo-Json -InputObject $res -Compress";

    /// <summary>نقشهٔ GUID کارت ← فعال بودن IPv6؛ در صورت خطا خالی.</summary>
    private static async Task<IReadOnlyDictionary<string, bool>> ReadAsync(TweakContext ctx)
    {
        // A cached value of any other type is ignored, and the map is rebuilt.
        if (ctx.Memo.TryGetValue(MemoKey, out var o) && o is IReadOnlyDictionary<string, bool> m) return m;
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // With no eligible adapters the script is not run, and the empty map makes
        // IsSupportedAsync return false.
        var guids = Eligible(ctx).Select(a => a.BracedId()).ToList();
        if (guids.Count > 0)
        {
            var r = await ctx.Shell.RunPowerShellAsync(ReadScript(guids), ctx.Ct).ConfigureAwait(false);
            // A failed or blank reply leaves the map empty, and that empty map is still cached
            // below.
            if (r.Ok && !string.IsNullOrWhiteSpace(r.Output))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(r.Output.Trim());
                    // A reply holding a single object is wrapped into a one-element list, so both
                    // reply shapes are handled alike.
                    var items = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? doc.RootElement.EnumerateArray().ToList()
                        : [doc.RootElement];
                    foreach (var i in items.Where(i => i.ValueKind == System.Text.Json.JsonValueKind.Object))
                    {
                        // An item is kept only if g is a braced GUID and e is a JSON boolean, so
                        // an item whose e is a string is skipped.
                        if (i.TryGetProperty("g", out var g) && g.GetString() is { } gs && IsBracedGuid(gs)
                            && i.TryGetProperty("e", out var e) && (e.ValueKind == System.Text.Json.JsonValueKind.True ||
                                e.ValueKind == System.Text.Json.JsonValueKind.False))
                        {
                            map[gs] = e.ValueKind == System.Text.Json.JsonValueKind.True;
                        }
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                    // Malformed JSON discards any entries already added, so the result is either a
                    // full parse or empty.
                    map.Clear();
                }
            }
        }
        ctx.Memo[MemoKey] = map;
        return map;
    }

    private static bool IsBracedGuid(string s) => UndoPolicy.IsBracedGuid(s);

    public static string SetScript(string guid, bool enabled) =>
        "$a = Get-NetAdapter | Where-Object { $_.InterfaceGuid -eq " + Ps.Q(guid) + " } | Select-Object -First 1; " +
        "if (-not $a) { throw 'adapter not found' }; $a | " + (enabled ? "Enable" : "Disable") + "-NetAdapterBinding -ComponentID 'ms_tcpip6' -ErrorAction Stop";

    public override async Task<bool> IsSupportedAsync(TweakContext ctx) =>
        IsSupported(ctx.Facts) && (await ReadAsync(ctx).ConfigureAwait(false)).Count > 0;

    public override async Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var dict = await ReadAsync(ctx).ConfigureAwait(false);
        // Two adapters with one still enabled gives false, and an empty map also gives false.
        return dict.Count > 0 && dict.Values.All(e => !e);
    }

    public override Task ApplyAsync(TweakContext ctx) => WriteAsync(ctx, false);
    public override bool CanTurnOff => true;
    public override Task TurnOffAsync(TweakContext ctx) => WriteAsync(ctx, true);

    private static async Task WriteAsync(TweakContext ctx, bool enabled)
    {
        // Dropping the cache makes prior reflect the live state instead of an earlier read.
        ctx.Memo.Remove(MemoKey);
        var prior = await ReadAsync(ctx).ConfigureAwait(false);
        foreach (var (guid, wasEnabled) in prior)
        {
            if (wasEnabled == enabled) continue; // از قبل در همین حالت
            // The undo record is added before the set command runs, so an adapter whose change
            // then fails still has a record.
            ctx.AddUndo(new UndoRecord { Kind = UndoKind, Target = guid, Name = Component, Extra = wasEnabled ? "True" : "False" });
            var r = await ctx.Shell.RunPowerShellAsync(SetScript(guid, enabled), ctx.Ct).ConfigureAwait(false);
            // The first failure stops the loop, so adapters later in the map are left unchanged.
            if (!r.Ok) throw new LocalizedException(Text.Of("Adv.SetFailed", r.ErrorSummary));
        }
        // Clearing the cache after a successful loop makes the next IsAppliedAsync call read the
        // new state.
        ctx.Memo.Remove(MemoKey);
    }
}
