/*
 * Applies a PC lever plan through GameLevers over a fake registry, with a change journal in a
 * temporary folder, and then reverts it. The plan comes from PcLeverPlan.Decide for a desktop on
 * mains power with admin rights. The levers run through a TweakService that has no system consent.
 * A capture value in the registry shows both the apply and the restore.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Games;
using PelbeVan.Core.Models;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Games;

public class GameLeversTests
{
    [Fact]
    public async Task Planned_lever_tweaks_apply_under_the_game_consent_and_revert()
    {
        using var dir = new TempDir();
        var reg = new FakeRegistry();
        // The capture value starts at 1, so the revert can be seen to put back the earlier value.
        reg.Set(RegHive.CurrentUser, GameLevers.CapturePath, GameLevers.CaptureName, RegValue.DWord(1));
        var facts = new FakeSystemFacts();
        // No system consent given: the game's own consent is what lets the lever tweaks through.
        var tweaks = new TweakService(reg, new FakeShell(), facts, new ChangeJournal(dir.File("journal.json")));
        // GameLevers keeps its pending state in the temp folder and writes the registry directly
        // as well as through the tweak service.
        var levers = new GameLevers(tweaks, dir.Path, reg);
        var plan = PcLeverPlan.Decide(new PcLeverInputs
        {
            Profile = new PcProfile { CpuName = "AMD Ryzen 9 7950X3D", IsLaptop = false },
            OnBattery = false, WindowsBuild = 22631, IsAdministrator = true, SameAccountAsSession = true,
        });

        // Results are keyed by lever id; for this profile the power lever is not applicable, while
        // the two others apply.
        var results = (await levers.ApplyPlannedAsync(plan)).ToDictionary(r => r.Id);
        Assert.Equal(["pc.power", "pc.gamedvr", "pc.gamemode"], results.Keys);
        Assert.Equal(LeverStatus.NotApplicable, results["pc.power"].Status);
        Assert.Equal(LeverStatus.Applied, results["pc.gamedvr"].Status);
        Assert.Equal(LeverStatus.Applied, results["pc.gamemode"].Status);
        // Applying turns the capture value from 1 to 0.
        Assert.True(RegValue.DWord(0).SameAs(reg.Get(RegHive.CurrentUser, GameLevers.CapturePath, GameLevers.CaptureName)));
        // A second GameLevers over the same folder reports the same pending work, so that list is
        // read back from the folder; it names tweak ids, not lever ids.
        Assert.Equal(["sys.gamedvr", "sys.gamemode"], new GameLevers(tweaks, dir.Path, reg).Pending());

        // After the revert the capture value is 1 again and nothing is left pending.
        Assert.True((await levers.RevertAsync()).Success);
        Assert.True(RegValue.DWord(1).SameAs(reg.Get(RegHive.CurrentUser, GameLevers.CapturePath, GameLevers.CaptureName)));
        Assert.Empty(levers.Pending());
    }
}
