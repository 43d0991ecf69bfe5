/*
 * Changes the DNS servers of every active physical network adapter to one provider's address pair,
 * and undoes that change. ApplyAsync first checks the platform, admin rights and the optional
 * gate. Then, holding the journal's operation lock, it journals each adapter's previous IPv4 and
 * IPv6 NameServer values and sets the new servers through PowerShell. RevertAsync takes the same
 * lock and replays the journal entry through an UndoEngine built on the same registry and shell.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Services;

public sealed record DnsProvider(string Name, string Primary, string Secondary);

public static class DnsProviders
{
    public static readonly IReadOnlyList<DnsProvider> All = new[]
    {
        new DnsProvider("Cloudflare", "1.1.1.1", "1.0.0.1"),
        new DnsProvider("Google",     "8.8.8.8", "8.8.4.4"),
        new DnsProvider("Quad9",      "9.9.9.9", "149.112.112.112"),
        new DnsProvider("OpenDNS",    "208.67.222.222", "208.67.220.220"),
    };
}

/// <summary>
/// The DNS page owns its own operation and its own undo. It is a journalled, reversible action
/// taken under the journal's operation lock.
/// </summary>
public sealed class DnsService
{
    public const string JournalId = "net.dns";
    private const string IfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    private const string Ifaces6Key = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";

    private readonly IRegistry _registry;
    private readonly IShell _shell;
    private readonly ISystemFacts _facts;
    private readonly ChangeJournal _journal;
    private readonly UndoEngine _undo;

    public DnsService(IRegistry registry, IShell shell, ISystemFacts facts, ChangeJournal journal)
    {
        _registry = registry; _shell = shell; _facts = facts; _journal = journal;
        _undo = new UndoEngine(registry, shell);
    }

    /// <summary>
    /// Applied state is just the presence of the journal entry, which RevertAsync removes only
    /// after a fully successful undo.
    /// </summary>
    public bool IsApplied => _journal.Contains(JournalId);

    public IOptimizationGate? Gate { get; set; }

    public async Task<OperationResult> ApplyAsync(DnsProvider provider, CancellationToken ct = default)
    {
        if (!_facts.IsWindows) return OperationResult.Fail(Text.Of("Op.WindowsRequired"));
        if (!_facts.IsAdministrator) return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        // A null gate or a null block reason lets the apply go ahead; a non-null reason becomes
        // the failure text.
        if (Gate?.BlockReason is { } blocked) return OperationResult.Fail(blocked);

        var adapters = _facts.GetAdapters().ActivePhysical().ToList();
        if (adapters.Count == 0) return OperationResult.Fail(Text.Of("Net.NoActiveAdapter"));

        // Preconditions are checked before waiting, so a refused call never blocks on the lock;
        // the finally releases it on every exit, including cancellation.
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var title = "DNS: " + provider.Name;
            var messages = new List<Text>();
            var ok = true;
            foreach (var adapter in adapters)
            {
                // Cancelling stops before the next adapter; adapters already handled stay changed
                // and journalled, and the retitle and cache flush are skipped.
                ct.ThrowIfCancellationRequested();
                var connectionId = adapter.BracedId();
                // Each adapter's previous servers are journalled before its change is attempted,
                // so any adapter the command reaches already has an undo record, even if the
                // command then fails.
                _journal.Record(JournalId, title, new UndoRecord
                {
                    Kind = "dns",
                    Target = connectionId,
                    Extra = ReadNameServer(IfacesKey + connectionId),
                    Extra6 = ReadNameServer(Ifaces6Key + connectionId),
                }, provider.Name);

                // The script takes the first adapter whose InterfaceGuid equals the braced id and
                // throws when there is none, so a vanished adapter yields a failed result; all
                // three interpolated values pass through Tweaks.Ps.Q.
                var cmd = $"$a = Get-NetAdapter | Where-Object {{ $_.InterfaceGuid -eq {Tweaks.Ps.Q(connectionId)} }} | Select-Object -First 1; " +
                          $"if (-not $a) {{ throw 'Network adapter not found' }}; " +
                          $"Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex " +
                          $"-ServerAddresses ({Tweaks.Ps.Q(provider.Primary)},{Tweaks.Ps.Q(provider.Secondary)})";
                var r = await _shell.RunPowerShellAsync(cmd, ct).ConfigureAwait(false);
                if (r.Ok) messages.Add(Text.Of("Dns.AdapterSet", adapter.Name, provider.Name, provider.Primary));
                else
                {
                    // One failed adapter marks the whole result as failed, but the loop continues
                    // so every adapter gets its own message.
                    ok = false;
                    messages.Add(Text.Of("Dns.AdapterFailed", adapter.Name, r.ErrorSummary));
                }
            }
            _journal.Retitle(JournalId, title, provider.Name);
            // The flush result is ignored; the returned outcome reflects only the per-adapter
            // commands.
            await _shell.RunAsync("ipconfig", "/flushdns", ct).ConfigureAwait(false);
            return new OperationResult(ok, messages);
        }
        finally { _journal.OperationLock.Release(); }
    }

    private string ReadNameServer(string key)
    {
        var v = _registry.Get(RegHive.LocalMachine, key, "NameServer");
        return v?.Kind == RegKind.String
            ? string.Join(",", ((string)v.Data).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(s => System.Net.IPAddress.TryParse(s, out _)))
            : "";
    }

    public async Task<OperationResult> RevertAsync(CancellationToken ct = default)
    {
        if (!_facts.IsAdministrator) return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entry = _journal.Get(JournalId);
            if (entry == null) return OperationResult.Fail(Text.Of("Dns.NothingToUndo"));
            var failures = await _undo.UndoAsync(entry, ct).ConfigureAwait(false);
            // On any failure the entry is kept, so IsApplied stays true and the revert can be
            // tried again.
            if (failures.Count == 0) _journal.Remove(JournalId);
            return failures.Count == 0 ? OperationResult.Ok(Text.Of("Dns.Restored"))
                                       : new OperationResult(false, failures);
        }
        finally { _journal.OperationLock.Release(); }
    }

    public async Task<OperationResult> FlushAsync(CancellationToken ct = default)
    {
        var r = await _shell.RunAsync("ipconfig", "/flushdns", ct).ConfigureAwait(false);
        return r.Ok ? OperationResult.Ok(Text.Of("Dns.Flushed")) : OperationResult.Fail(Text.Of("Dns.FlushFailed"));
    }
}
