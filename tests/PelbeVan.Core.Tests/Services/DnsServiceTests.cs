using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Services;

public class DnsServiceTests
{
    [Fact]
    public async Task Servers_are_set_on_the_adapter_and_the_old_ones_put_back()
    {
        using var dir = new TempDir();
        var reg = new FakeRegistry();
        var shell = new FakeShell();
        var facts = new FakeSystemFacts();
        var nic = FakeSystemFacts.Ethernet();
        facts.Adapters.Add(nic);
        reg.Set(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nic.Id,
            "NameServer", RegValue.Str("192.168.1.1 9.9.9.9"));
        reg.Set(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + nic.Id,
            "NameServer", RegValue.Str("fd00::1"));
        var dns = new DnsService(reg, shell, facts, new ChangeJournal(dir.File("journal.json")));

        var applied = await dns.ApplyAsync(DnsProviders.All[0]);

        Assert.True(applied.Success);
        Assert.True(dns.IsApplied);
        Assert.Contains(shell.Scripts, s => s.Contains($"-eq '{nic.Id}'") && s.Contains("-ServerAddresses ('1.1.1.1','1.0.0.1')"));
        Assert.Contains(("ipconfig", "/flushdns"), shell.Calls);

        shell.Calls.Clear();
        var reverted = await dns.RevertAsync();

        Assert.True(reverted.Success);
        Assert.False(dns.IsApplied);
        Assert.Contains(shell.Scripts, s => s.Contains($"-eq '{nic.Id}'") && s.Contains("-ServerAddresses ('192.168.1.1','9.9.9.9','fd00::1')"));
        Assert.Contains(("ipconfig", "/flushdns"), shell.Calls);
    }

    [Fact]
    public async Task Servers_that_were_automatic_are_reset_and_a_failed_restore_keeps_the_entry()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var facts = new FakeSystemFacts();
        facts.Adapters.Add(FakeSystemFacts.Ethernet());
        var dns = new DnsService(new FakeRegistry(), shell, facts, new ChangeJournal(dir.File("journal.json")));
        await dns.ApplyAsync(DnsProviders.All[1]);

        shell.Respond = (_, _) => new ShellResult(1, "", "Access denied");
        Assert.False((await dns.RevertAsync()).Success);
        Assert.True(dns.IsApplied);

        shell.Respond = null;
        Assert.True((await dns.RevertAsync()).Success);
        Assert.Contains(shell.Scripts, s => s.Contains("-ResetServerAddresses"));
    }
}
