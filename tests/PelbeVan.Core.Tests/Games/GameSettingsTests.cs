using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Tests.Fakes;

namespace PelbeVan.Core.Tests.Games;

public class GameSettingsTests
{
    [Fact]
    public void Loaded_settings_are_normalized()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File(GameSettings.FileName), """
            {
              "pcLevers": true,
              "LimitDuringGame": [
                { "Exe": "OneDrive.exe", "Mbps": 5 },
                { "Exe": "bad\\path.exe", "Bps": 1000000 },
                { "Exe": "steam.exe", "Bps": 12 },
                { "Exe": "onedrive.exe", "Bps": 3000000 },
                { "Exe": "Dropbox.exe", "Bps": 0 }
              ],
              "UserGames": [" MyGame.exe ", "mygame.exe", "notes.txt"],
              "BackgroundExceptions": ["OneDrive.exe", ""],
              "DisabledLevers": ["pc.display", "pc.display", "net.upload", "sys.nothing"]
            }
            """);
        var s = GameSettings.Load(dir.Path);
        Assert.True(s.PcLevers);
        Assert.Equal([("onedrive.exe", 3_000_000UL), ("Dropbox.exe", 0UL)], s.LimitDuringGame.Select(l => (l.Exe, l.Bps)));
        Assert.Equal(["MyGame.exe"], s.UserGames);
        Assert.Equal(["OneDrive.exe"], s.BackgroundExceptions);
        Assert.Equal(["pc.display", "net.upload"], s.DisabledLevers);
        // A legacy Mbit/s cap alone moves into bits per second.
        Assert.Equal(5_000_000UL, new GameSettings { LimitDuringGame = [new GameLimit { Exe = "a.exe", Mbps = 5 }] }
            .Normalized().LimitDuringGame.Single().Bps);
    }

    [Fact]
    public async Task Crash_cleanup_task_is_armed_once_for_this_account_and_disarmed()
    {
        using var dir = new TempDir();
        var shell = new FakeShell();
        var task = new GameCleanupTask(shell, dir.Path, dir.File("tmp"));
        const string sid = "S-1-5-21-1000-2000-3000-1001";

        await task.ArmAsync(@"C:\Program Files\PelbeVan\PelbeVan.exe", sid);
        await task.ArmAsync(@"C:\Program Files\PelbeVan\PelbeVan.exe", sid);
        var create = Assert.Single(shell.Calls);
        Assert.Equal("schtasks", create.File);
        Assert.StartsWith($"/Create /TN \"{GameCleanupTask.TaskName}\" /XML", create.Args);
        Assert.True(task.IsArmed);
        Assert.Contains($"<UserId>{sid}</UserId>", GameCleanupTask.TaskXml("x.exe", sid));

        // A delete that fails on a task that is no longer there still disarms.
        shell.Respond = (_, a) => new ShellResult(1, "", "not found");
        await task.DisarmAsync();
        Assert.False(task.IsArmed);
        Assert.Equal(["/Delete", "/Query"], shell.Calls.Skip(1).Select(c => c.Args.Split(' ')[0]));

        await task.ArmAsync(@"C:\PelbeVan.exe", "not-a-sid");
        await task.ArmAsync(@"C:\PelbeVan.exe", sid);   // schtasks refused: nothing claims a net
        Assert.False(task.IsArmed);
    }
}
