/*
 * Tests how a PC profile is probed and how levers are planned from it. A probe fed by a fake
 * registry, shell, system facts, screen and GPU list must read a desktop with two real GPUs and an
 * X3D CPU. The plan, the per-lever decisions and the session tweaks follow from that profile and a
 * set of inputs. The last test checks that the raised refresh rate is recorded in a folder, so a
 * new DisplayRefresh on the same folder can put it back.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Games;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Pc;

public class PcLeverTests
{
    private static readonly DisplayMode Qhd60 = new(2560, 1440, 60);

    /// <summary>A desktop with an Intel iGPU and an NVIDIA card, a dual-CCD X3D CPU, RAM below its rating
    /// and a 165 Hz screen running at 60 Hz, read the way the app reads it.</summary>
    private static PcProbe Probe(FakeDisplayModes display)
    {
        var reg = new FakeRegistry();
        void Gpu(string n, string name, string date)
        {
            // Each numbered subkey of the GPU class key holds one driver's name and date. Dates
            // are month-day-year, so "6-15-2025" reads as 15 June 2025.
            reg.Set(RegHive.LocalMachine, PcProbe.GpuClassKey + "\\" + n, "DriverDesc", RegValue.Str(name));
            reg.Set(RegHive.LocalMachine, PcProbe.GpuClassKey + "\\" + n, "DriverDate", RegValue.Str(date));
        }
        Gpu("0000", "Intel(R) UHD Graphics 770", "3-1-2026");
        Gpu("0001", "NVIDIA GeForce RTX 4070", "6-15-2025");
        reg.Set(RegHive.LocalMachine, PcProbe.GpuClassKey + "\\Properties", "x", RegValue.DWord(1));
        // The profile reads HwSchMode 1 as Hags false.
        reg.Set(RegHive.LocalMachine, PcProbe.GraphicsDriversKey, "HwSchMode", RegValue.DWord(1));
        // Only powershell calls get an answer: chassis 3 reads as not a laptop, the two modules at
        // 6000 and 4800 read as RAM below its rating, and gamebar=1 reads as Game Bar installed.
        var shell = new FakeShell
        {
            Respond = (f, _) => f == "powershell"
                ? new ShellResult(0, "chassis=3\r\nram=17179869184;6000;4800\r\nram=17179869184;6000;4800\r\ngamebar=1\r\n", "")
                : null,
        };
        // This CPU name is what makes IsX3DDualCcd true.
        var facts = new FakeSystemFacts { CpuName = "AMD Ryzen 9 7950X3D 16-Core Processor" };
        facts.Adapters.Add(FakeSystemFacts.Ethernet());
        // The third adapter is the only one with its flag set, and it is not counted, so
        // RealGpuCount is 2.
        var adapters = new FakeGpuAdapters(
            new GpuAdapter("Intel(R) UHD Graphics 770", 0x8086, 1, 0, false, 1),
            new GpuAdapter("NVIDIA GeForce RTX 4070", 0x10DE, 2, 12L << 30, false, 2),
            new GpuAdapter("Microsoft Basic Render Driver", 0x1414, 3, 0, true, 3));
        return new PcProbe(reg, shell, facts, display, () => false, adapters);
    }

    private static SessionContext Game => new("cs2", "cs2.exe", [4242], @"C:\Games\cs2.exe", false, true, 22631);

    [Fact]
    public void Levers_are_planned_for_the_profile_the_probe_reads()
    {
        // The screen runs at 60 Hz but offers 165 Hz at the same resolution, so Display records
        // both rates.
        var p = Probe(new FakeDisplayModes(Qhd60, Qhd60 with { Hz = 165 })).ReadQuick();
        Assert.Equal((false, false, true, 2), (p.IsLaptop, p.OnBattery, p.HasHybridGraphics, p.RealGpuCount));
        Assert.Equal("NVIDIA GeForce RTX 4070", p.DedicatedGpu!.Name);
        Assert.Equal(new DateTime(2025, 6, 15), p.DedicatedGpu.DriverDate);
        Assert.Equal(new DisplayInfo(2560, 1440, 60, 165), p.Display);
        Assert.Equal((true, true, false, true), (p.RamBelowRated, p.IsX3DDualCcd, p.Hags, p.GameBarInstalled));

        var inputs = new PcLeverInputs
        {
            Profile = p, OnBattery = false, WindowsBuild = 22631, IsAdministrator = true,
            SameAccountAsSession = true, ExePathKnown = true, Disabled = ["pc.background"],
        };
        // Decide returns one decision per lever, in PcLevers.All order.
        var plan = PcLeverPlan.Decide(inputs).ToDictionary(d => d.Id);
        Assert.Equal(PcLevers.All, plan.Keys);
        Assert.Equal(["pc.gamedvr", "pc.gamemode", "pc.display", "pc.nvidia", "pc.gpupref"],
            plan.Values.Where(d => d.Applies).Select(d => d.Id));
        // The X3D dual-CCD CPU keeps pc.power from applying. The lever listed in Disabled is
        // refused as the user's choice.
        Assert.Equal("Lever.Reason.X3dBalanced", plan["pc.power"].Reason.Key);
        Assert.Equal("Lever.Reason.UserOff", plan["pc.background"].Reason.Key);
        // Only pc.power is recommended off; the lever the user disabled is not listed.
        Assert.Equal(["pc.power"], PcLeverPlan.RecommendedOff(inputs));
        // Of the levers that apply, only these two map to session tweaks.
        Assert.Equal(["sys.gamedvr", "sys.gamemode"], PcLeverPlan.SessionTweaks(plan.Values));
    }

    [Theory]
    [InlineData("pc.power", false, true, true, 2, LeverStatus.Refused, "Lever.Reason.NeedsAdmin")]
    [InlineData("pc.display", true, null, true, 2, LeverStatus.NotApplicable, "Lever.Reason.PowerUnknown")]
    [InlineData("pc.display", false, null, true, 2, LeverStatus.Applied, "Lever.pc.display.Desc")]
    [InlineData("pc.gpupref", false, false, null, 2, LeverStatus.Refused, "Lever.Reason.OtherAccount")]
    [InlineData("pc.gpupref", false, false, true, null, LeverStatus.NotApplicable, "Lever.Reason.GpuUnknown")]
    [InlineData("pc.gpupref", false, false, true, 1, LeverStatus.NotApplicable, "Lever.Reason.SingleGpu")]
    [InlineData("pc.nvidia", true, false, true, 2, LeverStatus.NotApplicable, "Lever.Reason.LaptopNvidia")]
    [InlineData("pc.gamedvr", false, false, null, 2, LeverStatus.Applied, "Lever.pc.gamedvr.Desc")]
    public void Lever_decisions(string id, bool laptop, bool? onBattery, bool? sameAccount, int? gpus, LeverStatus status, string reason)
    {
        // IsAdministrator is false only for pc.power, so the first row tests the admin refusal and
        // the other rows test the profile and account inputs.
        var d = PcLeverPlan.DecideOne(id, new PcLeverInputs
        {
            Profile = new PcProfile { IsLaptop = laptop, RealGpuCount = gpus, Gpus = [new GpuInfo("NVIDIA GeForce RTX 4060", "NVIDIA", false, null)] },
            OnBattery = onBattery, WindowsBuild = 22631, IsAdministrator = id != "pc.power",
            SameAccountAsSession = sameAccount, ExePathKnown = true,
        });
        // A lever that applies carries its own Desc key as its reason.
        Assert.Equal((status, reason), (d.Status, d.Reason.Key));
    }

    [Fact]
    public void Display_refresh_is_raised_for_the_game_and_restored_after_a_crash()
    {
        // The folder holds the record that lets a later DisplayRefresh undo the raise.
        using var dir = new TempDir();
        var screen = new FakeDisplayModes(Qhd60, Qhd60 with { Hz = 144 }, Qhd60 with { Hz = 165 }, new DisplayMode(1920, 1080, 240));
        // The highest rate at the current resolution is chosen: 165 Hz, not the 240 Hz mode at
        // 1920×1080.
        var r = new DisplayRefresh(screen, dir.Path).RaiseFor(Game);
        Assert.Equal(LeverStatus.Applied, r.Status);
        Assert.Equal(165, screen.Cur.Hz);

        // A new run (the app died mid-session) still knows what to put back.
        var after = new DisplayRefresh(screen, dir.Path);
        // A new instance on the same folder finds the record left by the first one.
        Assert.True(after.Pending);
        Assert.Equal(LeverStatus.Removed, after.Restore().Status);
        Assert.Equal(60, screen.Cur.Hz);
        Assert.False(after.Pending);

        // A rate the user picked meanwhile is theirs: the record goes, the rate stays.
        Assert.Equal(LeverStatus.Applied, after.RaiseFor(Game).Status);
        // Restore drops the record but leaves this 144 Hz rate in place, because it differs from
        // the raised 165 Hz.
        screen.SetFrequency(144);
        Assert.Equal(LeverStatus.Removed, after.Restore().Status);
        Assert.Equal((144, false), (screen.Cur.Hz, after.Pending));

        // A screen that offers no higher rate gets the DisplayMax reason.
        Assert.Equal("Lever.Reason.DisplayMax", new DisplayRefresh(new FakeDisplayModes(Qhd60), dir.Path).RaiseFor(Game).Reason?.Key);
        screen.Desk = Qhd60 with { Hz = 165 };
        // The current mode now differs from the desktop mode, which gives the ExclusiveFullscreen
        // reason.
        screen.Cur = new DisplayMode(1920, 1080, 240);
        Assert.Equal("Lever.Reason.ExclusiveFullscreen", new DisplayRefresh(screen, dir.Path).RaiseFor(Game).Reason?.Key);
    }
}
