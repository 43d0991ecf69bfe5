using System.Text.Json;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// Reads the advanced driver properties of the physical network adapters
/// (<c>Get-NetAdapterAdvancedProperty</c>) into <see cref="NicState"/> records, once per context.
/// </summary>
public static class NicReader
{
    public const string MemoKey = "nic.states";

    /// <summary>
    /// Only the keywords the NIC tweaks know are read. Values are forced to strings; -InputObject
    /// keeps a one-item result as a JSON array.
    /// </summary>
    public static string ReadScript(IEnumerable<string> keywords) =>
        $"$kw = @({string.Join(",", keywords.Select(Ps.Q))}); " +
        "$res = @(foreach ($a in @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue)) { " +
        "$p = @(Get-NetAdapterAdvancedProperty -Name $a.Name -AllProperties -RegistryKeyword $kw -ErrorAction SilentlyContinue | " +
        "ForEach-Object { @{ k = \"$($_.RegistryKeyword)\"; v = \"$($_.RegistryValue)\"; " +
        "vv = @(foreach ($v in $_.ValidRegistryValues) { \"$v\" }); m = \"$($_.NumericParameterMaxValue)\" } }); " +
        "@{ g = \"$($a.InterfaceGuid)\"; n = \"$($a.Name)\"; d = \"$($a.InterfaceDescription)\"; " +
        "u = (\"$($a.PnPDeviceID)\" -like 'USB\\*'); p = $p } }); " +
        "ConvertTo-Json -InputObject $res -Compress -Depth 5";

    /// <summary>Restarts one adapter (by interface GUID) so changed driver properties take effect.</summary>
    public static string RestartScript(string adapterGuid) =>
        "Get-NetAdapter | Where-Object { $_.InterfaceGuid -eq " + Ps.Q(adapterGuid) + " } | " +
        "Restart-NetAdapter -Confirm:$false -ErrorAction Stop";

    /// <summary>The physical adapters and their known properties; empty when the read fails.</summary>
    public static async Task<IReadOnlyList<NicState>> ReadAsync(TweakContext ctx)
    {
        if (ctx.Memo.TryGetValue(MemoKey, out var o) && o is IReadOnlyList<NicState> cached) return cached;
        var r = await ctx.Shell.RunPowerShellAsync(ReadScript(NicTweak.KnownKeywords), ctx.Ct).ConfigureAwait(false);
        var states = r.Ok ? Parse(r.Output) : [];
        // A failed read is cached too; a write clears the key.
        ctx.Memo[MemoKey] = states;
        return states;
    }

    /// <summary>Drops the cached read, so the next one sees what a write changed.</summary>
    public static void Forget(TweakContext ctx) => ctx.Memo.Remove(MemoKey);

    /// <summary>Adapters whose id is not a braced GUID are skipped; malformed JSON reads as none.</summary>
    public static IReadOnlyList<NicState> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json.Trim());
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : [doc.RootElement];
            var list = new List<NicState>();
            foreach (var a in items.Where(i => i.ValueKind == JsonValueKind.Object))
            {
                if (Str(a, "g") is not { } guid || !UndoPolicy.IsBracedGuid(guid)) continue;
                var props = new List<NicProperty>();
                if (a.TryGetProperty("p", out var p) && p.ValueKind == JsonValueKind.Array)
                    foreach (var x in p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
                    {
                        if (Str(x, "k") is not { Length: > 0 } k) continue;
                        var valid = x.TryGetProperty("vv", out var vv) && vv.ValueKind == JsonValueKind.Array
                            ? vv.EnumerateArray().Select(v => v.ToString()).ToList()
                            : [];
                        props.Add(new NicProperty(k, Str(x, "v") ?? "", valid, Str(x, "m") ?? ""));
                    }
                list.Add(new NicState(guid, Str(a, "n") ?? "", Str(a, "d") ?? "",
                    a.TryGetProperty("u", out var u) && u.ValueKind == JsonValueKind.True, props));
            }
            return list;
        }
        catch (JsonException) { return []; }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
