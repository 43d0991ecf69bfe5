using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Phone;

namespace PelbeVan.Core.Tests.Phone;

/// <summary>Records each command; answers by the first rule whose text the command line contains.</summary>
public sealed class FakeShell : IShell
{
    public readonly List<string> Commands = [];
    public readonly Dictionary<string, ShellResult> Answers = [];

    public Task<ShellResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        var line = fileName + " " + arguments;
        Commands.Add(line);
        var hit = Answers.FirstOrDefault(a => line.Contains(a.Key));
        return Task.FromResult(hit.Value ?? new ShellResult(0, "", ""));
    }

    public Task<ShellResult> RunPowerShellAsync(string script, CancellationToken ct = default) => RunAsync("powershell", script, ct);
}

public class PhoneFirewallTests
{
    [Fact]
    public async Task The_rule_is_journaled_before_netsh_and_undone_through_the_shell()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var journal = new ChangeJournal(dir.File("journal.json"));
        var fw = new PhoneFirewall(shell, journal);

        await fw.AllowAsync(47615);
        var rec = Assert.Single(journal.Get(PhoneFirewall.JournalId)!.Undo);
        Assert.Equal(("fw", "PelbeVan-Phone", "47615"), (rec.Kind, rec.Target, rec.Extra));
        Assert.Contains(shell.Commands, c => c.StartsWith("netsh advfirewall firewall add rule name=\"PelbeVan-Phone\"") && c.Contains("localport=47615"));
        // The journal on disk survives a restart.
        Assert.True(new ChangeJournal(dir.File("journal.json")).Contains(PhoneFirewall.JournalId));

        shell.Commands.Clear();
        await PhoneFirewall.UndoAsync(shell, CancellationToken.None);
        Assert.Equal(["netsh advfirewall firewall delete rule name=\"PelbeVan-Phone\""], shell.Commands);
    }

    [Fact]
    public async Task A_failed_add_leaves_no_entry_and_undo_fails_only_while_the_rule_remains()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var journal = new ChangeJournal(dir.File("journal.json"));
        shell.Answers["add rule"] = new ShellResult(1, "", "The requested operation requires elevation.");
        await Assert.ThrowsAsync<LocalizedException>(() => new PhoneFirewall(shell, journal).AllowAsync(47615));
        Assert.Empty(journal.Entries);

        shell.Answers["delete rule"] = new ShellResult(1, "No rules match the specified criteria.", "");
        shell.Answers["show rule"] = new ShellResult(1, "No rules match the specified criteria.", "");
        await PhoneFirewall.UndoAsync(shell, CancellationToken.None);        // already gone: done
        shell.Answers["show rule"] = new ShellResult(0, "Rule Name: PelbeVan-Phone", "");
        await Assert.ThrowsAsync<LocalizedException>(() => PhoneFirewall.UndoAsync(shell, CancellationToken.None));
    }

    [Theory]
    [InlineData("47615", true)]
    [InlineData("1023", false)]
    [InlineData("65536", false)]
    [InlineData("+4761", false)]
    [InlineData(null, false)]
    public void Journaled_ports_are_checked(string? extra, bool ok) => Assert.Equal(ok, PhoneFirewall.IsValidPort(extra));
}
