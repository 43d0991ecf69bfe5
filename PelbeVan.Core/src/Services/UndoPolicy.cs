using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Services;

/// <summary>
/// Which targets the UNDO ENGINE will write. Undo input is not trusted: the journal
/// can be edited, and restore writes the recorded hive/path/name/kind/data back
/// <b>as administrator</b>. Apply validates every target, so undo must too.
/// </summary>
public static class UndoPolicy
{
    /// <summary>
    /// The trailing backslash plus the exact-GUID slice allow only the interface key itself.
    /// "...\Interfaces\{guid}" passes, while "...\Interfaces\{guid}\Sub" and anything else below it
    /// are refused.
    /// </summary>
    private const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

    /// <summary>
    /// Anchored at both ends: exactly 38 characters, with braces, and nothing around them.
    /// </summary>
    private static readonly Regex BracedGuid =
        new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$",
            RegexOptions.Compiled);

    // 1..40 letters: small enough that an edited journal cannot hand us an enormous string.
    private static readonly Regex Word = new(@"^[A-Za-z]{1,40}$", RegexOptions.Compiled);

    /// <summary>
    /// Matched case-insensitively in the interface branch.
    /// </summary>
    private static readonly string[] NagleNames = ["TcpAckFrequency", "TCPNoDelay"];

    /// <summary>
    /// Matched ordinally and case-sensitively against each comma-separated field name.
    /// </summary>
    internal static readonly string[] NetTcpFields = ["AutoTuning", "Ecn", "Timestamps"];

    /// <summary>
    /// Keys are compared case-insensitively in the set, so "HKLM|Path|Name" matches regardless of
    /// letter case.
    /// </summary>
    private static string Key(string hive, string path, string name) => $"{hive}|{path}|{name}";

    /// <summary>
    /// Built once from the catalog: every fixed value a RegistryTweak declares — so the
    /// allow-list can never go stale relative to the catalog, and a tweak added later is
    /// covered automatically. Fixed targets only: the data is NOT verified (the backup has
    /// to restore whatever value was recorded there). Interface-targeted paths are not
    /// fixed keys: they are matched structurally in <see cref="IsAllowed"/>.
    /// Retired values are folded in as well: a relaunch must be able to undo a journal
    /// written by an earlier build.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> CatalogValues =
        new(TweakCatalog.Create().OfType<RegistryTweak>().SelectMany(t => t.Sets)
                .Concat(TweakCatalog.RetiredRegistryValues)
                .Select(s => Key(s.Hive.ToString(), s.Path, s.Name)),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Is this a braced GUID — the only shape an interface path may carry?</summary>
    public static bool IsBracedGuid(string? s) => s is not null && BracedGuid.IsMatch(s);

    /// <summary>
    /// Returns null for both a missing and a malformed value, so callers see one "no data" case.
    /// </summary>
    private static byte[]? Base64(string? s)
    {
        try { return s is null ? null : System.Convert.FromBase64String(s); }
        catch (FormatException) { return null; } // a corrupt journal must deny, not crash
    }

    /// <summary>Splits a server list; null when any entry is not an IP address.</summary>
    public static string[]? ParseServers(string? list)
    {
        // Null or empty input gives an empty array, and All over no items is true, so an empty
        // list is accepted, not refused. "a;b c" splits into three entries, and each must parse as
        // an IP address.
        var parts = (list ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        return parts.All(i => IPAddress.TryParse(i, out _)) ? parts : null;
    }

    /// <summary>
    /// Is this target one the engine is allowed to write? Fixed-name tweaks must
    /// match exactly; the network tweaks are validated structurally. The data side is
    /// checked per kind too.
    /// </summary>
    public static bool IsAllowed(UndoRecord r)
    {
        // Any kind not listed falls through to the final false: unknown kinds are denied.
        switch (r.Kind)
        {
            case "reg":
                // Enum.TryParse is case-sensitive in this overload, so "hklm" is refused.
                if (!Enum.TryParse<RegHive>(r.Hive, out var hive) ||
                    string.IsNullOrEmpty(r.Path) || string.IsNullOrEmpty(r.Name))
                {
                    return false;
                }
                // A record that existed must carry a valid value kind to restore.
                if (r.Existed && !Enum.TryParse<RegKind>(r.ValueKind, out _))
                {
                    return false;
                }
                if (CatalogValues.Contains(Key(r.Hive, r.Path, r.Name)))
                {
                    return true; // constants are fixed ⇒ the target is fixed too
                }
                // A value that did not exist (undo deletes it) only needs its name checked. A
                // value that existed must also carry approved binary data.
                if (hive is RegHive.LocalMachine or RegHive.CurrentUser &&
                    PelbeVan.Core.Pc.StartupControl.ApprovedPaths.Contains(r.Path, StringComparer.OrdinalIgnoreCase))
                {
                    // The recorded data must be a state the applier writes:
                    // undoing "Binary nonsense" would corrupt the startup-apps list.
                    return PelbeVan.Core.Pc.StartupControl.IsValidName(r.Name) &&
                           !PelbeVan.Core.Pc.StartupPrograms.IsWindowsOwn(r.Name) &&
                           (!r.Existed || (r.ValueKind == "Binary" &&
                                           PelbeVan.Core.Pc.StartupControl.IsApprovedFormat(Base64(r.ValueData))));
                }
                // Only the value kind is checked here; the recorded number itself is restored as
                // it is.
                if (hive == RegHive.LocalMachine &&
                    string.Equals(r.Path, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
                        StringComparison.OrdinalIgnoreCase) &&
                    (string.Equals(r.Name, "DOMaxBackgroundDownloadBandwidth", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(r.Name, "DOMaxForegroundDownloadBandwidth", StringComparison.OrdinalIgnoreCase)))
                {
                    // Exactly these two names under exactly this policy key.
                    return !r.Existed || r.ValueKind == "DWord";
                }
                // Last resort: anything not matched above must be a Nagle value directly under one
                // interface key.
                if (hive != RegHive.LocalMachine ||
                    !r.Path.StartsWith(InterfacesKey, StringComparison.OrdinalIgnoreCase) ||
                    !IsBracedGuid(r.Path[InterfacesKey.Length..]))
                {
                    return false;
                }
                // Under a per-interface key only the Nagle names are accepted.
                return NagleNames.Contains(r.Name, StringComparer.OrdinalIgnoreCase);

            case "nettcp":
                // Only the InternetCustom profile is ever modified, and only these three
                // fields — the recorded global state must also be plain words.
                if (!string.IsNullOrEmpty(r.Target) && r.Target != "InternetCustom")
                {
                    return false;
                }
                // "Ecn,Timestamps" passes. "Ecn, Timestamps" is refused because " Timestamps" with
                // its space is not a known field.
                if (!string.IsNullOrEmpty(r.Name) && r.Name.Split(',').Any(f => !NetTcpFields.Contains(f)))
                {
                    return false;
                }
                try
                {
                    // A null Extra becomes "", which fails to deserialize and is denied through
                    // the catch.
                    var restored = System.Text.Json.JsonSerializer.Deserialize<TcpStackTweak.TcpState>(r.Extra ?? "");
                    return restored is not null &&
                           Word.IsMatch(restored.AutoTuning) &&
                           Word.IsMatch(restored.Ecn) &&
                           Word.IsMatch(restored.Timestamps);
                }
                catch (System.Text.Json.JsonException)
                {
                    return false;
                }

            case "nicprop":
                // The ONLY free variables are the adapter (braced GUID), a known keyword and
                // the restore value — which must be a valid value, else the script would be
                // an injection surface.
                return IsBracedGuid(r.Target) &&
                       NicTweak.IsKnownKeyword(r.Name) &&
                       NicTweak.IsValidValue(r.Extra);

            case "teredo":
                // The ONLY free variable is the teredo type value.
                return TeredoTweak.IsValidType(r.Extra);

            // Extra must be exactly "True" or "False", the casing bool.ToString produces.
            case "nicbind":
                // ms_tcpip6 on one braced NIC, with a boolean state.
                return IsBracedGuid(r.Target) &&
                       r.Name == "ms_tcpip6" &&
                       r.Extra is "True" or "False";

            // An empty target is allowed, because the original plan guid may have been unreadable.
            case "powerplan":
                // The active power plan guid (a guid string, or empty if unreadable).
                return string.IsNullOrEmpty(r.Target) || PowerPlanTweak.ExactGuid(r.Target) is not null;

            case "powerplan-created":
                // A plan this program created: the recorded GUID must be exact and never
                // one of the built-in plans.
                if (!string.IsNullOrEmpty(r.Extra))
                {
                    var guid = PowerPlanTweak.ExactGuid(r.Extra);
                    return guid is not null && !PowerPlanTweak.BuiltInPlans.Contains(guid);
                }
                // With no recorded GUID there is no plan to delete, so the record passes.
                return true;

            case "dns":
                // The adapter — a braced GUID — plus the two address lists, each validated
                // as IP addresses: an edited journal must not turn undo into an injection.
                return IsBracedGuid(r.Target) &&
                       ParseServers(r.Extra) is not null &&
                       ParseServers(r.Extra6) is not null;

            // Ordinal, exact comparison: a differently cased name is refused.
            case "schtask":
                // One exact task name; nothing else is ever deleted.
                return string.Equals(r.Target, @"\PelbeVan\PelbeVan Live", StringComparison.Ordinal);

            case "qos":
                // The whole check rests on Decode: any record it cannot decode is denied.
                return PelbeVan.Core.Traffic.AppLimiter.Decode(r) is not null;

            case "fw":
                // One fixed rule name plus a port that must pass the phone firewall's own check.
                return string.Equals(r.Target, "PelbeVan-Phone", StringComparison.Ordinal) &&
                       PelbeVan.Core.Phone.PhoneFirewall.IsValidPort(r.Extra);
        }
        // Default deny.
        return false;
    }
}
