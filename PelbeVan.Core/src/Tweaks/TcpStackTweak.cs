/*
 * Reads and sets three fields of the InternetCustom TCP setting through PowerShell. ReadAsync runs
 * a Get-NetTCPSetting pipeline that projects the fields into a compact JSON object with keys A, E
 * and T. It parses that object into a TcpState and returns null on any failure. IsAppliedAsync
 * compares the parsed state with Normal, Disabled and Disabled. ApplyAsync uses the state as its
 * rollback payload before it runs one Set-NetTCPSetting. TcpAutoTuningTweak also calls ReadAsync.
 */
using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>
/// <c>net.tcpstack</c> — one <c>Set-NetTCPSetting</c> against the <c>InternetCustom</c> profile:
/// AutoTuningLevelLocal = Normal, EcnCapability = Disabled, Timestamps = Disabled. RETIRED.
/// Apply captures the exact prior values as its rollback payload.
/// <c>Get-NetTCPSetting</c> / <c>Set-NetTCPSetting</c> only.
/// </summary>
public sealed class TcpStackTweak : Tweak
{
    private const string Profile = "InternetCustom";

    /// <summary>
    /// Wrapping each field in an interpolated string turns the enum values into text names such as
    /// Normal, which the JSON then carries. -Compress keeps the output on one line.
    /// </summary>
    private const string ReadScript =
        "Get-NetTCPSetting -SettingName " + Profile +
        " | Select-Object @{n='A';e={\"$($_.AutoTuningLevelLocal)\"}},@{n='E';e={\"$($_.EcnCapability)\"}}," +
        "@{n='T';e={\"$($_.Timestamps)\"}} | ConvertTo-Json -Compress";

    /// <summary>RETIRED. An instance marked as retired.</summary>
    public static TcpStackTweak Retired() => new(new TweakInfo(
        "net.tcpstack", TweakCategory.Network, Effect.Low, Risk.Low,
        NeedsReboot: false, Recommended: false));

    public TcpStackTweak(TweakInfo info) : base(info) { }

    public sealed record TcpState(string AutoTuning, string Ecn, string Timestamps);

    public static async Task<TcpState?> ReadAsync(TweakContext ctx)
    {
        var r = await ctx.Shell.RunPowerShellAsync(ReadScript, ctx.Ct).ConfigureAwait(false);
        // A failed run or blank output yields null, which callers treat as an unknown state.
        if (!r.Ok || string.IsNullOrWhiteSpace(r.Output))
            return null;
        try
        {
            // Trim drops the trailing newline from the output. Malformed JSON, a missing key or a
            // non-object root all throw and land in the catch below.
            using var doc = JsonDocument.Parse(r.Output.Trim());
            var root = doc.RootElement;
            // A JSON null field becomes an empty string, which never matches any of the expected
            // values.
            return new TcpState(
                root.GetProperty("A").GetString() ?? "",
                root.GetProperty("E").GetString() ?? "",
                root.GetProperty("T").GetString() ?? "");
        }
        catch
        {
            return null;
        }
    }

    // Desired: Normal / Disabled / Disabled.
    public override async Task<bool> IsAppliedAsync(TweakContext ctx)
    {
        var s = await ReadAsync(ctx).ConfigureAwait(false);
        // All comparisons ignore case, and a state that could not be read counts as not applied.
        return s is not null
            && s.AutoTuning.Equals("Normal", StringComparison.OrdinalIgnoreCase)
            && s.Ecn.Equals("Disabled", StringComparison.OrdinalIgnoreCase)
            && s.Timestamps.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
    }

    public override async Task ApplyAsync(TweakContext ctx)
    {
        // If the read fails, apply aborts before anything is recorded or changed.
        var prev = await ReadAsync(ctx).ConfigureAwait(false)
                   ?? throw new LocalizedException(Text.Of("Tcp.ReadFailed"));

        // The whole prior state is serialized as the payload and is recorded before the Set
        // command runs.
        ctx.AddUndo(new UndoRecord
        {
            Kind = "nettcp",
            Target = Profile,
            Extra = JsonSerializer.Serialize(prev),
        });

        const string script =
            "Set-NetTCPSetting -SettingName " + Profile +
            " -AutoTuningLevelLocal Normal -EcnCapability Disabled -Timestamps Disabled";
        // All three settings change in a single command. If it fails, the error summary is passed
        // into the localized exception.
        var result = await ctx.Shell.RunPowerShellAsync(script, ctx.Ct).ConfigureAwait(false);
        if (!result.Ok)
            throw new LocalizedException(Text.Of("Tcp.SetFailed", result.ErrorSummary));
    }
}
