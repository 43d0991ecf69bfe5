using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Services;

public class UndoPolicyTests
{
    private const string Iface = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{11111111-2222-3333-4444-555555555555}";
    private const string Guid = "{11111111-2222-3333-4444-555555555555}";

    private static UndoRecord Reg(string hive, string path, string name) =>
        new() { Kind = "reg", Hive = hive, Path = path, Name = name, Existed = true, ValueKind = "DWord", ValueData = "1" };

    public static TheoryData<UndoRecord, bool> Records => new()
    {
        { Reg("LocalMachine", @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation"), true },
        { Reg("LocalMachine", Iface, "TcpAckFrequency"), true },
        { Reg("LocalMachine", Iface + @"\Sub", "TcpAckFrequency"), false },       // below the interface key
        { Reg("LocalMachine", Iface, "NameServer"), false },                      // not a Nagle value
        { Reg("HKLM", @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation"), false },
        { Reg("LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "evil"), false },
        { Reg("CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "App"), false }, // not the 12-byte state
        { new() { Kind = "nicprop", Target = Guid, Name = "*EEE", Extra = "1" }, true },
        { new() { Kind = "nicprop", Target = Guid, Name = "*EEE", Extra = "1'; Remove-Item C:\\" }, false },
        { new() { Kind = "nicprop", Target = Guid, Name = "*SpeedDuplex", Extra = "1" }, false },
        { new() { Kind = "dns", Target = Guid, Extra = "1.1.1.1,8.8.8.8", Extra6 = "" }, true },
        { new() { Kind = "dns", Target = Guid, Extra = "1.1.1.1;calc", Extra6 = "" }, false },
        { new() { Kind = "powerplan", Target = "" }, true },
        { new() { Kind = "powerplan", Target = "balanced & del" }, false },
        { new() { Kind = "powerplan-created", Extra = "381B4222-F694-41F0-9685-FF5BB260DF2E" }, false },  // built in
        { new() { Kind = "schtask", Target = @"\Other\Task" }, false },
        { new() { Kind = "whatever" }, false },
    };

    [Theory, MemberData(nameof(Records))]
    public void Only_targets_the_program_writes_may_be_restored(UndoRecord record, bool allowed) =>
        Assert.Equal(allowed, UndoPolicy.IsAllowed(record));

    [Fact]
    public async Task One_tampered_record_rejects_the_whole_entry_and_nothing_is_written()
    {
        var reg = new FakeRegistry();
        var entry = new JournalEntry
        {
            TweakId = "sys.prioritysep",
            Undo =
            {
                Reg("LocalMachine", @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation"),
                Reg("LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "evil"),
            },
        };

        var errors = await new UndoEngine(reg, new FakeShell()).UndoAsync(entry);

        Assert.Equal("Undo.Rejected", Assert.Single(errors).Key);
        Assert.Null(reg.Get(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation"));
    }

    [Fact]
    public void The_journal_keeps_the_first_value_captured_for_a_target()
    {
        using var dir = new TempDir();
        var journal = new ChangeJournal(dir.File("journal.json"));
        var first = Reg("LocalMachine", Iface, "TcpAckFrequency");
        var second = Reg("LocalMachine", Iface.ToUpperInvariant(), "tcpackfrequency");
        second.ValueData = "2";

        journal.Record("net.nagle", "t", first);
        journal.Record("net.nagle", "t", second);
        journal.Record("net.nagle", "t", new UndoRecord { Kind = "powerplan-created", Extra = "a" });
        journal.Record("net.nagle", "t", new UndoRecord { Kind = "powerplan-created", Extra = "b" });

        var undo = new ChangeJournal(dir.File("journal.json")).Get("net.nagle")!.Undo;
        Assert.Equal(["1", null, null], undo.Select(u => u.ValueData));
        Assert.Equal(3, undo.Count);
    }
}
