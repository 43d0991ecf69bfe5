using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Phone;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Phone;

public class PhoneFirewallTests
{
    static Func<string, string, ShellResult?> Fail(string when, string error = "failed") =>
        (_, args) => args.Contains(when) ? new ShellResult(1, "", error) : null;

    [Fact]
    public async Task The_rule_is_journaled_and_undone_through_the_shell()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var journal = new ChangeJournal(dir.File("journal.json"));
        await new PhoneFirewall(shell, journal).AllowAsync(47615);

        Assert.Contains(shell.Calls, c => c.File == "netsh" && c.Args.StartsWith("advfirewall firewall add rule name=\"PelbeVan-Phone\"") && c.Args.Contains("localport=47615"));
        // As Backups restores it: the journal read back from disk, through the undo engine.
        var entry = new ChangeJournal(dir.File("journal.json")).Get(PhoneFirewall.JournalId)!;
        var rec = Assert.Single(entry.Undo);
        Assert.Equal(("fw", "PelbeVan-Phone", "47615"), (rec.Kind, rec.Target, rec.Extra));

        shell.Calls.Clear();
        Assert.Empty(await new UndoEngine(new FakeRegistry(), shell).UndoAsync(entry));
        Assert.Equal([("netsh", "advfirewall firewall delete rule name=\"PelbeVan-Phone\"")], shell.Calls);
    }

    [Fact]
    public async Task A_failed_add_leaves_no_entry_and_undo_fails_only_while_the_rule_remains()
    {
        using var dir = new TempDir();
        var shell = new FakeShell { Respond = Fail("add rule") };
        var journal = new ChangeJournal(dir.File("journal.json"));
        await Assert.ThrowsAsync<LocalizedException>(() => new PhoneFirewall(shell, journal).AllowAsync(47615));
        Assert.Empty(journal.Entries);

        shell.Respond = (_, args) => args.Contains("delete rule") || args.Contains("show rule") ? new ShellResult(1, "No rules match the specified criteria.", "") : null;
        await PhoneFirewall.UndoAsync(shell, CancellationToken.None);        // already gone: done
        shell.Respond = Fail("delete rule");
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
