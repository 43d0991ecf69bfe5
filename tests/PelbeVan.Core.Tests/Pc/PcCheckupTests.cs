using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Pc;

public class PcCheckupTests
{
    private sealed class Outputs(params GpuOutputs[] list) : IGpuOutputs { public IReadOnlyList<GpuOutputs>? List() => list; }
    private sealed class NoEdid : IMonitorEdid { public byte[]? Primary() => null; }
    private sealed class Startup(params StartupEntry[] list) : IStartupSource { public IReadOnlyList<StartupEntry>? List() => list; }

    private static readonly DateTime Now = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Checkup_findings_come_from_the_probed_facts_and_the_builtin_rules()
    {
        // A laptop whose panel runs off the Intel iGPU, capture on, 8 GB free of 500, two startup apps.
        var reg = new FakeRegistry();
        reg.Set(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled", RegValue.DWord(1));
        var facts = new PcCheckupProbe(reg,
            new Outputs(new GpuOutputs("Intel(R) Iris(R) Xe Graphics", 0x8086, false, 1, 1),
                        new GpuOutputs("NVIDIA GeForce RTX 4060 Laptop GPU", 0x10DE, false, 2, 0)),
            new NoEdid(),
            new Startup(new StartupEntry("Spotify", "spotify.exe", StartupScope.UserRun, true),
                        new StartupEntry("SecurityHealth", "x.exe", StartupScope.MachineRun, true),
                        new StartupEntry("Old", "old.exe", StartupScope.UserRun, false),
                        new StartupEntry("Discord.lnk", "d.lnk", StartupScope.UserFolder, true)),
            () => new DiskSpace(@"C:\", 8_000_000_000, 500_000_000_000)).Read();
        Assert.Equal(["Spotify", "Discord"], facts.StartupPrograms);

        var profile = new PcProfile
        {
            CpuName = "Intel(R) Core(TM) i7-13700H", IsLaptop = true, OnBattery = false, WindowsBuild = 22631,
            Gpus = [new GpuInfo("Intel(R) Iris(R) Xe Graphics", "Intel", true, null),
                    new GpuInfo("NVIDIA GeForce RTX 4060 Laptop GPU", "NVIDIA", false, Now.AddDays(-400))],
            Display = new DisplayInfo(2560, 1600, 60, 165), Hags = true,
        };
        var plan = PcLeverPlan.Decide(new PcLeverInputs
        {
            Profile = profile, OnBattery = false, WindowsBuild = 22631, IsAdministrator = true,
            SameAccountAsSession = true, ExePathKnown = true,
        });
        var items = PcCheckup.Build(new PcCheckupInputs
            { Profile = profile, NowUtc = Now, PcLeversConsent = true, LeverPlan = plan, Facts = facts });
        var state = items.ToDictionary(i => i.Id, i => i.State);

        Assert.Equal(CheckupState.ToDo, state[PcCheckup.DisplayWiringId]);
        Assert.Equal(CheckupState.AutoInGame, state[PcCheckup.DisplayRefreshId]);
        Assert.Equal(CheckupState.AutoInGame, state[PcCheckup.CaptureId]);
        Assert.Equal(CheckupState.ToDo, state[PcCheckup.DriverId]);
        Assert.Equal(CheckupState.Ok, state[PcCheckup.OnBatteryId]);
        Assert.Equal(CheckupState.Info, state[PcCheckup.ReflexId]);
        Assert.Equal(CheckupState.Info, state[PcCheckup.StartupId]);
        Assert.Equal(CheckupState.Ok, state[PcCheckup.HagsId]);
        var disk = items.Single(i => i.Id == PcCheckup.DiskId);
        Assert.Equal((CheckupState.ToDo, CheckupImpact.High), (disk.State, disk.Impact));
        Assert.Equal([8, 1], disk.Detail.Args);
        Assert.Equal(CheckupState.ToDo, items[0].State);
        Assert.Equal(CheckupState.Ok, items[^1].State);
    }

    [Theory]
    [InlineData(25, DiskLevel.Ok)]
    [InlineData(24.9, DiskLevel.Low)]
    [InlineData(10, DiskLevel.Low)]
    [InlineData(9.9, DiskLevel.VeryLow)]
    public void Disk_levels(double freeGb, DiskLevel level) =>
        Assert.Equal(level, SystemDisk.Evaluate(new DiskSpace(@"C:\", (long)(freeGb * 1e9), 2_000_000_000_000)));

    [Fact]
    public void Builtin_rules_hold_every_rule_the_checkup_looks_up()
    {
        var rules = PcRules.Builtin();
        string[] used = ["display-refresh", "on-battery", "power-saver", "hybrid-graphics", "driver-nvidia", "driver-amd",
            "driver-intel", "hags-off", "nvidia-reflex", "amd-antilag", "ram-xmp", "ram-expo", "memory-integrity", "wifi"];
        Assert.All(used, id => Assert.Contains(rules.Rules, r => r.Id == id && r.Verified));
        // The RAM finding hands its figures to the text.
        var ram = rules.Evaluate(new PcProfile { CpuName = "AMD Ryzen 7 7800X3D", Ram = [new RamModule(16L << 30, 6000, 4800)] }, Now);
        Assert.Equal(["4800 MT/s", "6000 MT/s"], ram.Single(f => f.Id == "ram-expo").Args);
        Assert.Null(PcRules.Parse("""{"schemaVersion":1,"version":"1","rules":[{"id":"a","priority":1,"kind":"advice","source":"file://x","when":{"net.wifi":true},"verified":true}]}"""));
        Assert.Null(PcRules.Parse("""{"schemaVersion":1,"version":"1","rules":[{"id":"a","priority":1,"kind":"advice","source":"pelbevan:measure","when":{},"verified":true}]}"""));
    }
}
