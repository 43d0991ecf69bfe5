using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Services;

public class StartupTaskTests
{
    [Fact]
    public async Task Start_with_Windows_creates_the_logon_task_journaled_so_Backups_undoes_it()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        string? xml = null;
        shell.Respond = (_, args) =>
        {
            if (args.StartsWith("/Create")) xml = File.ReadAllText(args.Split("/XML \"")[1].TrimEnd(' ', 'F', '/', '"'));
            return null;
        };
        var journal = new ChangeJournal(dir.File("journal.json"));
        // As AppServices builds it.
        var task = new StartupTask(shell, journal, Path.Combine(dir.Path, "tmp"));
        await task.EnableAsync(@"C:\Program Files\PelbeVan\PelbeVan.exe");

        Assert.Contains("<Command>C:\\Program Files\\PelbeVan\\PelbeVan.exe</Command>", xml);
        Assert.Contains("<LogonTrigger>", xml);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "tmp")));
        var entry = journal.Get(StartupTask.JournalId)!;
        Assert.True(UndoPolicy.IsAllowed(Assert.Single(entry.Undo)));

        shell.Calls.Clear();
        Assert.Empty(await new UndoEngine(new FakeRegistry(), shell).UndoAsync(entry));
        Assert.Equal([("schtasks", "/Delete /TN \"\\PelbeVan\\PelbeVan Live\" /F")], shell.Calls);
    }
}
