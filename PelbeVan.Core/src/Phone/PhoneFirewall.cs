using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Phone;

/// <summary>
/// The inbound firewall rule that lets a phone on the local network reach the phone page's port.
/// The rule is journaled before it is created, so Backups can always take it away again.
/// </summary>
public sealed class PhoneFirewall
{
    public const string JournalId = "phone.firewall";
    public const string RuleName = "PelbeVan-Phone";
    public const int MinPort = 1024;

    private readonly IShell _shell;
    private readonly ChangeJournal _journal;

    public PhoneFirewall(IShell shell, ChangeJournal journal) { _shell = shell; _journal = journal; }

    /// <summary>A journaled port: digits only, 1024–65535.</summary>
    public static bool IsValidPort(string? extra) =>
        extra is { Length: >= 4 and <= 5 } && extra.All(char.IsAsciiDigit)
        && int.Parse(extra) is >= MinPort and <= 65535;

    public static string AddArguments(int port) =>
        $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={port} profile=private remoteip=localsubnet";

    public const string DeleteArguments = "advfirewall firewall delete rule name=\"" + RuleName + "\"";
    public const string ShowArguments = "advfirewall firewall show rule name=\"" + RuleName + "\"";

    /// <summary>Opens the port (replacing an earlier rule of ours). Throws a LocalizedException when netsh fails.</summary>
    public async Task AllowAsync(int port, CancellationToken ct = default)
    {
        if (!IsValidPort(port.ToString())) throw new ArgumentOutOfRangeException(nameof(port));
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var existed = _journal.Contains(JournalId);
            // Journal first: a rule that gets created is always recorded.
            _journal.Replace(JournalId, "Phone dashboard firewall rule",
                new UndoRecord { Kind = "fw", Target = RuleName, Existed = false, Extra = port.ToString() }, port.ToString());
            await _shell.RunAsync("netsh", DeleteArguments, ct).ConfigureAwait(false);
            var r = await _shell.RunAsync("netsh", AddArguments(port), ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (!existed) _journal.Remove(JournalId);
                throw new LocalizedException(Text.Of("Adv.SetFailed", r.ErrorSummary));
            }
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Removes the rule, then forgets the journal entry.</summary>
    public async Task RemoveAsync(CancellationToken ct = default)
    {
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await UndoAsync(_shell, ct).ConfigureAwait(false);
            _journal.Remove(JournalId);
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>
    /// Deletes every rule named <see cref="RuleName"/>. A rule that is already gone is the state
    /// asked for, so only a rule still present after a failed delete throws.
    /// </summary>
    public static async Task UndoAsync(IShell shell, CancellationToken ct)
    {
        var del = await shell.RunAsync("netsh", DeleteArguments, ct).ConfigureAwait(false);
        if (del.Ok) return;
        var show = await shell.RunAsync("netsh", ShowArguments, ct).ConfigureAwait(false);
        if (show.Ok) throw new LocalizedException(Text.Of("Adv.RestoreFailed", del.ErrorSummary));
    }
}
