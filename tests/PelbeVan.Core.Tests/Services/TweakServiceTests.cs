using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Services;

public class TweakServiceTests : IDisposable
{
    private const string Mmcss = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string Dnscache = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters";
    private const string GameBar = @"Software\Microsoft\GameBar";
    private const RegHive HKLM = RegHive.LocalMachine, HKCU = RegHive.CurrentUser;

    private readonly TempDir _dir = new();
    private readonly FakeRegistry _reg = new();
    private readonly FakeShell _shell = new();
    private readonly FakeSystemFacts _facts = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>As AppServices joins them: one journal file, the service over the real catalog.</summary>
    private TweakService Service() =>
        new(_reg, _shell, _facts, new ChangeJournal(_dir.File("journal.json"))) { SystemConsent = true };

    private uint? DWord(RegHive hive, string path, string name) =>
        _reg.Get(hive, path, name) is { } v ? Convert.ToUInt32(v.Data) : null;

    [Fact]
    public async Task A_network_tweak_is_applied_journaled_and_reverted()
    {
        _reg.Set(HKLM, Mmcss, "NetworkThrottlingIndex", RegValue.DWord(10));
        var tweaks = Service();

        var applied = await tweaks.ApplyAsync(["net.throttle"]);

        Assert.True(applied.Success);
        Assert.True(applied.RebootRecommended);
        Assert.Equal(0xFFFFFFFF, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));
        var entry = Assert.Single(new ChangeJournal(_dir.File("journal.json")).Entries);   // on disk
        Assert.Equal("net.throttle", entry.TweakId);
        Assert.True((await tweaks.GetStatusAsync()).Single(s => s.Info.Id == "net.throttle") is { Applied: true, InJournal: true });

        var reverted = await tweaks.RevertAsync("net.throttle");

        Assert.True(reverted.Success);
        Assert.Equal(10u, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));
        Assert.Empty(tweaks.Journal.Entries);
    }

    [Fact]
    public async Task One_entry_is_restored_alone_then_all_the_rest()
    {
        _reg.Set(HKLM, Mmcss, "NetworkThrottlingIndex", RegValue.DWord(10));
        _reg.Set(HKCU, GameBar, "AutoGameModeEnabled", RegValue.DWord(0));
        var tweaks = Service();
        Assert.True((await tweaks.ApplyAsync(["net.throttle", "adv.discovery", "sys.gamemode"])).Success);
        Assert.Equal(3, tweaks.Journal.Entries.Count);

        Assert.True((await tweaks.RevertAsync("adv.discovery")).Success);
        Assert.Null(_reg.Get(HKLM, Dnscache, "EnableMDNS"));                       // did not exist: deleted
        Assert.Equal(0xFFFFFFFF, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));    // the others stay
        Assert.Equal(["net.throttle", "sys.gamemode"], tweaks.Journal.Entries.Select(e => e.TweakId).Order());

        var all = await tweaks.RevertAllAsync();

        Assert.True(all.Success);
        Assert.Equal(10u, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));
        Assert.Equal(0u, DWord(HKCU, GameBar, "AutoGameModeEnabled"));
        Assert.Null(_reg.Get(HKCU, GameBar, "AllowAutoGameMode"));
        Assert.Empty(tweaks.Journal.Entries);
        Assert.Equal("Restore.Nothing", Assert.Single((await tweaks.RevertAllAsync()).Messages).Key);
    }

    [Fact]
    public async Task The_gate_and_consent_refuse_changes_but_never_a_revert()
    {
        _reg.Set(HKLM, Mmcss, "NetworkThrottlingIndex", RegValue.DWord(10));
        var tweaks = Service();
        Assert.True((await tweaks.ApplyAsync(["net.throttle"])).Success);

        tweaks.Gate = new FakeGate(Text.Of("Lic.Locked", "x"));
        Assert.Equal("Lic.Locked", (await tweaks.ApplyAsync(["sys.gamemode"])).Messages[0].Key);
        Assert.True((await tweaks.RevertAllAsync()).Success);
        Assert.Equal(10u, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));

        tweaks.Gate = null;
        tweaks.SystemConsent = false;
        Assert.Equal("Op.SystemConsentRequired", (await tweaks.ApplyAsync(["net.throttle", "sys.gamemode"])).Messages[0].Key);
        Assert.Equal("Op.UnknownTweak", (await tweaks.ApplyAsync(["net.throttle", "no.such"])).Messages[0].Key);
        Assert.Equal(10u, DWord(HKLM, Mmcss, "NetworkThrottlingIndex"));   // nothing of a refused batch ran
    }

    [Fact]
    public async Task A_restore_point_windows_skipped_lets_the_change_go_on_but_a_failure_stops_it()
    {
        var tweaks = Service();
        _shell.Respond = (_, _) => new ShellResult(TweakService.RestorePointSkippedExitCode, "", "");
        var skipped = await tweaks.CreateRestorePointAsync();
        Assert.True(skipped.Success);
        Assert.Equal("RestorePoint.Skipped", Assert.Single(skipped.Messages).Key);

        _shell.Respond = (_, _) => new ShellResult(1, "", "System Restore is disabled");
        Assert.False((await tweaks.CreateRestorePointAsync()).Success);
    }

    [Fact]
    public async Task An_adapter_setting_is_set_and_restored_through_the_driver_with_one_restart()
    {
        var nic = FakeSystemFacts.Ethernet();
        _facts.Adapters.Add(nic);
        var eee = "1";
        _shell.Respond = (_, script) => script.Contains("Get-NetAdapterAdvancedProperty")
            ? new ShellResult(0, $$"""[{"g":"{{nic.Id}}","n":"Ethernet","d":"x","u":false,"p":[{"k":"*EEE","v":"{{eee}}","vv":["0","1"],"m":""}]}]""", "")
            : null;
        var tweaks = Service();

        Assert.True((await tweaks.ApplyAsync(["nic.eee"])).Success);

        var rec = Assert.Single(tweaks.Journal.Get("nic.eee")!.Undo);
        Assert.Equal(("nicprop", nic.Id, "*EEE", "1"), (rec.Kind, rec.Target, rec.Name, rec.Extra));
        Assert.Contains(_shell.Scripts, s => s.Contains("-RegistryKeyword '*EEE' -RegistryValue '0' -NoRestart"));
        Assert.Single(_shell.Scripts, s => s.Contains("Restart-NetAdapter"));

        eee = "0";
        _shell.Calls.Clear();
        Assert.True((await tweaks.RevertAsync("nic.eee")).Success);
        Assert.Contains(_shell.Scripts, s => s.Contains("-RegistryKeyword '*EEE' -RegistryValue '1' -NoRestart"));
        Assert.Single(_shell.Scripts, s => s.Contains("Restart-NetAdapter"));
    }

    [Fact]
    public async Task A_power_plan_made_for_the_tweak_is_deleted_after_the_old_one_is_back()
    {
        const string old = "381b4222-f694-41f0-9685-ff5bb260df2e", made = "0c4ee5d6-1111-2222-3333-444455556666";
        _shell.Respond = (file, args) => (file, args) switch
        {
            ("powercfg", "/getactivescheme") => new ShellResult(0, $"Power Scheme GUID: {old}  (Balanced)", ""),
            ("powercfg", "/list") => new ShellResult(0, $"Power Scheme GUID: {old}  (Balanced) *", ""),
            ("powercfg", _) when args.StartsWith("/duplicatescheme") => new ShellResult(0, $"Power Scheme GUID: {made}  (Ultimate Performance)", ""),
            _ => null,
        };
        var tweaks = Service();

        Assert.True((await tweaks.ApplyAsync(["sys.powerplan"])).Success);
        Assert.Contains(("powercfg", "/setactive " + made), _shell.Calls);

        _shell.Calls.Clear();
        Assert.True((await tweaks.RevertAsync("sys.powerplan")).Success);
        Assert.Equal([("powercfg", "/setactive " + old), ("powercfg", "/delete " + made)], _shell.Calls);
    }
}
