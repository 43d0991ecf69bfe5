using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Games;
using PelbeVan.Core.Models;
using PelbeVan.Core.Tests.Fakes;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Tests.Boost;

public class NetLeverTests
{
    [Fact]
    public async Task A_corrupt_state_file_is_kept_so_the_restore_removes_by_prefix()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var facts = new FakeSystemFacts();
        var nic = FakeSystemFacts.Ethernet();
        facts.Adapters.Add(nic);
        shell.Respond = (_, script) => script.Contains("pelbevan-pacer")
            ? new ShellResult(0, $"pelbevan-pacer {nic.BracedId()} on", "") : null;
        var journal = new ChangeJournal(dir.File("journal.json"));
        var ctx = new SessionContext("game", "game.exe", [], null, false, IsAdministrator: true, 22631);
        File.WriteAllText(dir.File(UploadGuardLever.StateFileName), "{ not json");
        File.WriteAllText(dir.File(DscpLever.StateFileName), "{ not json");

        // The upload guard sees one app flooding the uplink for longer than Sustain.
        var upload = new UploadGuardLever(shell, facts, journal, dir.Path) { UplinkBps = 0 };
        Assert.Equal(LeverStatus.Applied, (await upload.ApplyAsync(ctx)).Status);
        var app = new AppIdentity("uploader.exe", "uploader", null, AppKind.Program);
        var start = DateTime.UtcNow;
        foreach (var at in new[] { start, start + UploadRules.Sustain })
            await upload.TickAsync(new TrafficSnapshot(at, [new AppTraffic(app, 10e6, 0, 0, 0, false)], true, 0));
        var dscp = new DscpLever(shell, journal, dir.Path);
        Assert.Equal(LeverStatus.Failed, (await dscp.ApplyAsync(ctx)).Status);

        shell.Calls.Clear();
        await upload.RestoreAsync();
        await dscp.RestoreAsync();
        Assert.Equal([QosBatch.RemoveByPrefixScript(UploadGuardLever.PolicyPrefix),
            QosBatch.RemoveByPrefixScript(DscpLever.PolicyPrefix)], shell.Scripts);
    }
}
