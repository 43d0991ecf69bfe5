/*
 * Tests BackgroundEco, which lowers the priority and throttling of listed background apps during a
 * game session. It records what it changed under its data folder and puts it back later, even from
 * a new instance. FakeEco holds each process's state and answers through ReadOrigin, ApplyEco and
 * RestoreOrigin. SetEco and Restore throw, so these tests pass only while BackgroundEco uses the
 * origin-based calls.
 */
using PelbeVan.Core.Games;

namespace PelbeVan.Core.Tests.Games;

public class BackgroundEcoTests
{
    /// <summary>Processes with a priority and throttle state that eco changes and restore puts back.</summary>
    private sealed class FakeEco : IProcessEco
    {
        public Dictionary<int, (RunningApp App, EcoOrigin State)> Procs { get; } = new();
        public bool RefuseWrites { get; set; }

        /// <summary>
        /// The start time is derived from the pid, so each fake process has its own and
        /// RestoreOrigin can spot a reused pid.
        /// </summary>
        public void Add(int pid, string exe, EcoOrigin state) => Procs[pid] = (new RunningApp(pid, exe, DateTime.UnixEpoch.AddSeconds(pid)), state);

        public IReadOnlyList<RunningApp> Find(IReadOnlyCollection<string> exes) =>
            Procs.Values.Where(p => exes.Contains(p.App.Exe, StringComparer.OrdinalIgnoreCase)).Select(p => p.App).ToList();
        public int? SetEco(RunningApp app) => throw new NotSupportedException();
        public bool Restore(RunningApp app, int priority) => throw new NotSupportedException();
        public EcoOrigin? ReadOrigin(RunningApp app) => Procs.TryGetValue(app.Pid, out var p) ? p.State : null;

        public bool ApplyEco(RunningApp app, EcoOrigin origin)
        {
            if (RefuseWrites) return false;
            // Eco sets the priority to 16384 and the lowest bit of both throttle fields, keeping
            // their other bits.
            Procs[app.Pid] = (app, new EcoOrigin(16384, origin.ThrottleControl | 1, origin.ThrottleState | 1));
            return true;
        }

        public EcoRestore RestoreOrigin(RunningApp app, EcoOrigin origin)
        {
            // A process that is gone, or whose pid now belongs to a process with another start
            // time, is reported Gone and left untouched.
            if (!Procs.TryGetValue(app.Pid, out var p) || p.App.StartUtc != app.StartUtc) return EcoRestore.Gone;
            Procs[app.Pid] = (app, origin);
            return EcoRestore.Restored;
        }
    }

    /// <summary>
    /// The session the eco is applied for; none of the fake background processes belong to it.
    /// </summary>
    private static SessionContext Game => new("cs2", "cs2.exe", [99], @"C:\Games\cs2.exe", false, true, 22631);

    [Fact]
    public async Task Background_apps_are_slowed_for_the_session_and_restored_by_a_later_run()
    {
        using var dir = new TempDir();
        var os = new FakeEco();
        var normal = new EcoOrigin(32, 0, 0);
        os.Add(10, "OneDrive.exe", normal);
        os.Add(11, "MEGAsync.exe", normal);               // the user's exception
        os.Add(12, "Dropbox.exe", new EcoOrigin(64, 1, 1)); // already in eco: not ours to undo
        os.Add(13, "Discord.exe", normal);                // protected

        // The exception is given in lower case and still matches its process; the reason lists
        // exactly the apps changed, here only pid 10.
        var r = await new BackgroundEco(os, dir.Path).ApplyForAsync(Game, ["megasync.exe"]);
        Assert.Equal(LeverStatus.Applied, r.Status);
        Assert.Equal(["OneDrive.exe"], r.Reason!.Args);
        Assert.Equal(16384, os.Procs[10].State.Priority);
        Assert.Equal(normal, os.Procs[11].State);

        // A fresh instance on the same folder finds the owed restore on disk, which is how a later
        // run puts the apps back.
        var later = new BackgroundEco(os, dir.Path);
        Assert.Equal(["OneDrive.exe"], later.Pending());
        Assert.Equal(LeverStatus.Removed, (await later.RestoreResultAsync()).Status);
        Assert.Equal(normal, os.Procs[10].State);
        // The already-throttled process keeps the state it had, since it was never changed.
        Assert.Equal(new EcoOrigin(64, 1, 1), os.Procs[12].State);
        Assert.Empty(later.Pending());
    }

    [Fact]
    public async Task A_refused_write_is_a_failure_and_leaves_nothing_owed()
    {
        using var dir = new TempDir();
        var os = new FakeEco { RefuseWrites = true };
        os.Add(10, "OneDrive.exe", new EcoOrigin(32, 0, 0));
        var eco = new BackgroundEco(os, dir.Path);
        // Every write is refused, so nothing is recorded as owed and Pending stays empty.
        Assert.Equal("Lever.Reason.WriteFailed", (await eco.ApplyForAsync(Game, [])).Reason?.Key);
        Assert.Empty(eco.Pending());
        os.Procs.Clear();
        // With no processes left, the result reports nothing running rather than a failure.
        Assert.Equal("Lever.Reason.NothingRunning", (await eco.ApplyForAsync(Game, [])).Reason?.Key);
    }
}
