using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Phone;
using PelbeVan.Core.Tweaks;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Services;

/// <summary>
/// Restores the captured undo records of a journal entry. Inverse order, best-effort:
/// failures accumulate into the returned list rather than aborting the restore, because
/// the point of undo is to get back to <b>some</b> known state, not all-or-nothing.
/// </summary>
public sealed class UndoEngine
{
    private readonly IRegistry _registry;
    private readonly IShell _shell;

    public UndoEngine(IRegistry registry, IShell shell)
    {
        _registry = registry;
        _shell = shell;
    }

    /// <summary>
    /// Returns the failures, and an empty list means every record was restored. Only a cancel of ct
    /// escapes as an exception, and it leaves before the adapter restarts below.
    /// </summary>
    public async Task<List<Text>> UndoAsync(JournalEntry entry, CancellationToken ct = default)
    {
        var errors = new List<Text>();

        // Refuse a tampered journal up front. A single violation rejects the whole entry rather
        // than being skipped record-by-record: "mostly applied" is not a state this tool should produce.
        if (entry.Undo.Any(r => !UndoPolicy.IsAllowed(r)))
        {
            errors.Add(Text.Of("Undo.Rejected", JournalTitles.Of(entry)));
            return errors;
        }

        // Case-insensitive, so the same adapter recorded with different casing is restarted only
        // once.
        var nics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks the records newest first, so when two records touch the same setting the older
        // captured value is applied last and wins.
        for (var i = entry.Undo.Count - 1; i >= 0; i--)
        {
            ct.ThrowIfCancellationRequested();
            var rec = entry.Undo[i];

            try
            {
                switch (rec.Kind)
                {
                    case "reg":
                        UndoRegistry(rec);
                        break;

                    case "teredo":
                        var t = await _shell.RunPowerShellAsync(TeredoTweak.SetScript(rec.Extra), ct).ConfigureAwait(false);
                        if (!t.Ok) throw new LocalizedException(Text.Of("Adv.RestoreFailed", t.ErrorSummary));
                        break;

                    case "nicbind":                  // adapter ID in Target, state in Extra
                        var n = await _shell.RunPowerShellAsync(Ipv6BindingTweak.SetScript(rec.Target, rec.Extra == "True"), ct).ConfigureAwait(false);
                        if (!n.Ok) throw new LocalizedException(Text.Of("Adv.RestoreFailed", n.ErrorSummary));
                        break;

                    case "nicprop":                 // adapter in Target, property in Name, old display value in Extra
                        var np = await _shell.RunPowerShellAsync(NicTweak.RestoreScript(rec.Target, rec.Name, rec.Extra), ct).ConfigureAwait(false);
                        // The adapter is queued before the result is checked, so it is restarted
                        // even when its property restore failed.
                        nics.Add(rec.Target);
                        if (!np.Ok) throw new LocalizedException(Text.Of("Nic.RestoreFailed", np.ErrorSummary));
                        break;

                    case "nettcp":
                        await UndoNetTcpAsync(rec, ct).ConfigureAwait(false);
                        break;

                    case "powerplan":
                        await UndoPowerPlanAsync(entry, rec, ct).ConfigureAwait(false);
                        break;

                    case "dns":
                        await UndoDnsAsync(rec, ct).ConfigureAwait(false);
                        break;

                    case "schtask":
                        await UndoScheduledTaskAsync(rec, ct).ConfigureAwait(false);
                        break;

                    case "qos":
                        var l = await _shell.RunPowerShellAsync(AppLimiter.RemoveScript(rec.Target), ct).ConfigureAwait(false);
                        if (!l.Ok) throw new LocalizedException(Text.Of("Limit.RemoveFailed", l.ErrorSummary));
                        break;

                    case "fw":                      // the firewall group a phone-lock push added. undo is just its removal
                        await PhoneFirewall.UndoAsync(_shell, ct).ConfigureAwait(false);
                        break;

                    // these are handled by the "powerplan" record, which deletes the plans they name
                    case "powerplan-created":
                        // Listing this kind keeps it out of the unknown-kind errors below.
                        break;

                    default:
                        errors.Add(Text.Of("Undo.UnknownKind", rec.Kind));
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancel of the caller's token escapes. An OperationCanceledException from
                // anywhere else falls through and is listed as an error.
                throw;
            }
            catch (Exception ex)
            {
                errors.Add(Text.Of("Undo.Error", JournalTitles.Of(entry), ex.ToText()));
            }
        }

        // Bounce a NIC once, not once per property — restarting the adapter drops the link for a few
        // seconds, and an undo that drops the network twice in a row is a terrible way to end an undo.
        foreach (var nic in nics)
        {
            // CancellationToken.None lets each started restart run to its end instead of being cut
            // off partway.
            var r = await _shell.RunPowerShellAsync(NicReader.RestartScript(nic), CancellationToken.None).ConfigureAwait(false);
            if (!r.Ok) errors.Add(Text.Of("Nic.RestartFailed", r.ErrorSummary));
        }

        return errors;
    }

    private void UndoRegistry(UndoRecord rec)
    {
        // An unrecognised hive name throws here and ends up as one error entry.
        var hive = Enum.Parse<RegHive>(rec.Hive);
        // A null prior value is restored by deleting the value rather than writing one.
        var prior = RegCodec.FromUndo(rec);

        if (prior is null)
            _registry.Delete(hive, rec.Path, rec.Name);
        else
            _registry.Set(hive, rec.Path, rec.Name, prior);
    }

    private async Task UndoNetTcpAsync(UndoRecord rec, CancellationToken ct)
    {
        // A missing Extra becomes "", which the deserializer rejects with a JsonException. A
        // literal JSON null reaches the explicit throw instead.
        var prior = JsonSerializer.Deserialize<TcpStackTweak.TcpState>(rec.Extra ?? "")
                    ?? throw new LocalizedException(Text.Of("Undo.TcpStateUnreadable"));

        // Record Target holds the template, Name the fields it sets. Only those fields are replayed.
        var template = string.IsNullOrEmpty(rec.Target) ? "InternetCustom" : rec.Target;
        // Names are matched exactly and case-sensitively, with no trimming, so "Ecn, Timestamps"
        // replays only Ecn. With Target empty and Name "Ecn,Timestamps", the script sets
        // EcnCapability and Timestamps on InternetCustom and leaves AutoTuning alone.
        var fields = string.IsNullOrEmpty(rec.Name) ? UndoPolicy.NetTcpFields : rec.Name.Split(',');
        var script = $"Set-NetTCPSetting -SettingName {Ps.Q(template)}"
                   + (fields.Contains("AutoTuning") ? $" -AutoTuningLevelLocal {Ps.Q(prior.AutoTuning)}" : "")
                   + (fields.Contains("Ecn") ? $" -EcnCapability {Ps.Q(prior.Ecn)}" : "")
                   + (fields.Contains("Timestamps") ? $" -Timestamps {Ps.Q(prior.Timestamps)}" : "");
        var r = await _shell.RunPowerShellAsync(script, ct).ConfigureAwait(false);
        if (!r.Ok) throw new LocalizedException(Text.Of("Undo.TcpFailed", r.ErrorSummary));
    }

    /// <summary>
    /// With no prior plan in Target this returns before deleting any created plan.
    /// </summary>
    private async Task UndoPowerPlanAsync(JournalEntry entry, UndoRecord rec, CancellationToken ct)
    {
        // The prior plan is activated by its exact GUID, not by its friendly name.
        if (string.IsNullOrEmpty(rec.Target)) return;
        var restored = await _shell.RunAsync("powercfg", "/setactive " + PowerPlanTweak.ExactGuid(rec.Target), ct).ConfigureAwait(false);
        // Deletion follows only a successful activation, so the plans below are not removed while
        // one of them may still be the active plan.
        if (!restored.Ok) throw new LocalizedException(Text.Of("Undo.PowerPlanMissing"));

        // Remove only the plans this entry created, never the plan that happens to be active now.
        foreach (var made in entry.Undo
                     .Where(u => u.Kind == "powerplan-created")
                     .Select(u => PowerPlanTweak.ExactGuid(u.Extra))
                     .Where(g => g is not null)
                     .Distinct())
        {
            // Each GUID is deleted once however many records name it. Entries for which ExactGuid
            // gives null are skipped.
            await _shell.RunAsync("powercfg", "/delete " + made, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Restores the DNS a DNS tweak replaced. With no saved IPv4 servers the interface is reset to
    /// automatic, and any saved IPv6 servers are then set on their own.
    /// </summary>
    public static string DnsRestoreScript(UndoRecord rec)
    {
        // Quotes each server and wraps them in a parenthesised, comma-separated PowerShell list.
        static string List(IEnumerable<string> s) => "(" + string.Join(",", s.Select(Ps.Q)) + ")";
        // Callers must ensure Target is non-null. UndoDnsAsync checks it before calling.
        var guid = rec.Target!;
        // A null or unparseable list is treated as empty.
        var v4 = UndoPolicy.ParseServers(rec.Extra) ?? Array.Empty<string>();
        var v6 = UndoPolicy.ParseServers(rec.Extra6) ?? Array.Empty<string>();
        var reg = Ps.Q(@"HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid);
        // The interface can be absent at undo time (a removed adapter, a disconnected link).
        // Then the NameServer value under its GUID is written instead, if that key still exists.
        var script = $"$a = Get-NetAdapter | Where-Object {{ $_.InterfaceGuid -eq {Ps.Q(guid)} }} | Select-Object -First 1; " +
                     $"if (-not $a) {{ if (Test-Path {reg}) {{ Set-ItemProperty -Path {reg} -Name NameServer -Value {Ps.Q(string.Join(",", v4))} }}; exit 0 }}; ";
        // In the absent-adapter branch, exit 0 ends the script as a success, so nothing below runs
        // and an absent adapter is not reported as a failure.
        if (v4.Length > 0)
            script += $"Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ServerAddresses {List(v4.Concat(v6))}";
        else
        {
            // The IPv6 list is set after the reset, since the reset would otherwise clear it.
            script += "Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ResetServerAddresses";
            if (v6.Length > 0) script += $"; Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ServerAddresses {List(v6)}";
        }
        return script;
    }

    private async Task UndoScheduledTaskAsync(UndoRecord rec, CancellationToken ct)
    {
        // The task name is fixed, and nothing in the record selects which task is removed.
        // A failed delete of a task that is not there has reached the state this function is asked
        // to reach, so it is success.
        var (gone, del) = await StartupTask.DeleteAsync(_shell, StartupTask.TaskName, ct).ConfigureAwait(false);
        if (!gone) // the task still exists and the delete really failed
            throw new LocalizedException(Text.Of("Startup.RemoveFailed", del.ErrorSummary));
    }

    private async Task UndoDnsAsync(UndoRecord rec, CancellationToken ct)
    {
        // Only null is refused here. An empty Target goes on to the script.
        if (rec.Target is null)
            throw new LocalizedException(Text.Of("Undo.DnsInterfaceUnknown"));

        var r = await _shell.RunPowerShellAsync(DnsRestoreScript(rec), ct).ConfigureAwait(false);
        if (!r.Ok) throw new LocalizedException(Text.Of("Undo.DnsFailed", r.ErrorSummary));

        // Runs only after a successful restore. Its result is not checked and cannot fail the
        // undo. Flushing drops answers cached from the replaced servers.
        await _shell.RunAsync("ipconfig", "/flushdns", ct).ConfigureAwait(false);
    }
}
