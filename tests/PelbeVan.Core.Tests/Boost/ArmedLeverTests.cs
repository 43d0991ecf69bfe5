using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Games;
using PelbeVan.Core.Gpu;

namespace PelbeVan.Core.Tests.Boost;

public class ArmedLeverTests
{
    /// <summary>Driver profiles whose settings only change on a successful Save, as DRS behaves.</summary>
    private sealed class FakeDrs : INvidiaDrs
    {
        public HashSet<string> Profiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<(string, uint), uint> Saved { get; } = new();
        private Dictionary<(string, uint), uint> _session = new();
        public bool Driver { get; set; } = true;
        public bool RefuseSet { get; set; }

        public bool Open() { _session = new(Saved); return Driver; }
        public bool HasProfile(string exe) => Profiles.Contains(exe);
        public uint? Get(string exe, uint id) => _session.TryGetValue((exe.ToLowerInvariant(), id), out var v) ? v : null;
        public bool Set(string exe, uint id, uint value) { if (RefuseSet) return false; _session[(exe.ToLowerInvariant(), id)] = value; return true; }
        public bool Delete(string exe, uint id) => _session.Remove((exe.ToLowerInvariant(), id));
        public bool Save() { Saved.Clear(); foreach (var kv in _session) Saved[kv.Key] = kv.Value; return true; }
        public void Close() { }
    }

    private static readonly (string, uint) Pstate = ("my game.exe", NvidiaLevers.PreferredPstateId);

    [Fact]
    public async Task Nvidia_profile_is_armed_for_a_user_added_game_and_disarmed_to_its_original()
    {
        using var dir = new TempDir();
        var drs = new FakeDrs();
        drs.Profiles.Add("My Game.exe");
        drs.Saved[Pstate] = 0;
        var game = new ArmedGame("user:my game.exe", "My Game.exe", null);

        var armed = await new NvidiaLevers(drs, dir.Path).ArmAsync(game);
        Assert.Equal(LeverStatus.Applied, armed.Status);
        Assert.Equal(NvidiaLevers.PstatePreferMax, drs.Saved[Pstate]);
        Assert.Equal(LeverStatus.AlreadyInPlace, (await new NvidiaLevers(drs, dir.Path).ArmAsync(game)).Status);

        var later = new NvidiaLevers(drs, dir.Path);
        Assert.Equal("user:my game.exe", Assert.Single(later.ArmedGames).GameId);
        Assert.Equal(LeverStatus.Removed, (await later.DisarmAsync()).Status);
        Assert.Equal(0u, drs.Saved[Pstate]);
        Assert.False(later.Pending);
    }

    [Fact]
    public void Nvidia_lever_outcomes_without_a_driver_a_profile_or_a_write()
    {
        using var dir = new TempDir();
        var drs = new FakeDrs { Driver = false };
        var levers = new NvidiaLevers(drs, dir.Path);
        Assert.Equal(NvidiaLevers.Outcome.NoDriver, levers.Apply("cs2.exe"));
        drs.Driver = true;
        Assert.Equal(NvidiaLevers.Outcome.NoProfile, levers.Apply("cs2.exe"));
        drs.Profiles.Add("cs2.exe");
        drs.RefuseSet = true;
        Assert.Equal(NvidiaLevers.Outcome.Failed, levers.Apply("cs2.exe"));
        Assert.False(levers.Pending);
        drs.RefuseSet = false;
        Assert.Equal(NvidiaLevers.Outcome.Applied, levers.Apply("cs2.exe"));
        // The user changed the value meanwhile: the restore keeps the user's value.
        drs.Saved[("cs2.exe", NvidiaLevers.PreferredPstateId)] = 5;
        Assert.True(levers.Restore());
        Assert.Equal(5u, drs.Saved[("cs2.exe", NvidiaLevers.PreferredPstateId)]);
    }
}
