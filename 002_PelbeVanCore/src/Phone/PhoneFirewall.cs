using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Phone;

/// <summary>
/// The inbound firewall rule that lets a phone on the local network reach the dashboard port.
/// The rule is journaled (<c>phone.firewall</c>, kind <c>fw</c>) before it is made, so a restore
/// removes it.
/// </summary>
public sealed class PhoneFirewall
{
    public const string JournalId = "phone.firewall";
    public const string RuleName = "PelbeVan-Phone";

    private readonly IShell _shell;
    private readonly ChangeJournal _journal;

    public PhoneFirewall(IShell shell, ChangeJournal journal)
    {
        _shell = shell;
        _journal = journal;
    }

    /// <summary>A port number as text, 1024-65535, digits only.</summary>
    public static bool IsValidPort(string? extra) =>
        extra is { Length: > 0 and <= 5 } && extra.All(char.IsAsciiDigit) && int.Parse(extra) is >= 1024 and <= 65535;

    /// <summary>Allows inbound TCP on the port from the local subnet, private profile only.</summary>
    public async Task AllowAsync(int port, CancellationToken ct = default)
    {
        var p = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!IsValidPort(p)) throw new ArgumentOutOfRangeException(nameof(port));
        _journal.Record(JournalId, RuleName, new UndoRecord { Kind = "fw", Target = RuleName, Extra = p });
        var r = await _shell.RunPowerShellAsync(
            $"Remove-NetFirewallRule -Group {Ps.Q(RuleName)} -ErrorAction SilentlyContinue; " +
            $"New-NetFirewallRule -DisplayName {Ps.Q(RuleName)} -Group {Ps.Q(RuleName)} -Direction Inbound " +
            $"-Protocol TCP -LocalPort {p} -Action Allow -Profile Private -RemoteAddress LocalSubnet -ErrorAction Stop | Out-Null",
            ct).ConfigureAwait(false);
        if (!r.Ok) throw new LocalizedException(Text.Of("Adv.SetFailed", r.ErrorSummary));
    }

    /// <summary>Removes the rule and its journal entry.</summary>
    public async Task RemoveAsync(CancellationToken ct = default)
    {
        await UndoAsync(_shell, ct).ConfigureAwait(false);
        _journal.Remove(JournalId);
    }

    /// <summary>Removes the rule group; a group that is not there counts as removed.</summary>
    public static async Task UndoAsync(IShell shell, CancellationToken ct)
    {
        var r = await shell.RunPowerShellAsync(
            $"$r = @(Get-NetFirewallRule -Group {Ps.Q(RuleName)} -ErrorAction SilentlyContinue); " +
            $"if ($r.Count -gt 0) {{ $r | Remove-NetFirewallRule -ErrorAction Stop }}", ct).ConfigureAwait(false);
        if (!r.Ok) throw new LocalizedException(Text.Of("Adv.RestoreFailed", r.ErrorSummary));
    }
}
