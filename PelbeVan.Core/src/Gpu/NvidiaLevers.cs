using System.Runtime.InteropServices;
using System.Text.Json;
using PelbeVan.Core;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Gpu;

/// <summary>
/// The PC profile's NVIDIA lever: <c>PreferredPState = MAX</c> on the foreground game's existing
/// driver profile. It never touches the driver's own Vsync setting.
/// </summary>
/// <remarks>
/// <para><b>Disk-backed and fail-closed.</b> Every value the pack moves is recorded with what was there
/// before, in one JSON file that restore reads - so an unclean exit heals on the next run.
/// Everything is best-effort and silent: no NVIDIA driver, no profile for the game, a refused write,
/// an unreadable file - each degrades to that one lever reporting nothing, never to a crash.</para>
///
/// <para><b>Legacy state.</b> Entries without a <c>Written</c> value, and the legacy setting ids, come from
/// an older state file; they are restored before any new write.</para>
///
/// <para><b>Per-game entries.</b> The state is a list keyed by game id: tuning a second game adds its
/// own entries and leaves the first game's untouched. The state holds a value only while its profile
/// currently carries exactly it.</para>
/// </remarks>
public sealed class NvidiaLevers : IArmedLever
{
    public const string StateFileName = "game.nvidia.json";
    public const uint PrerenderLimitId = 8_102_046, VsyncModeId = 11_041_231, PreferredPstateId = 274_197_361;
    public const uint PrerenderOn = 1, PstatePreferMax = 1, VsyncForceOff = 138_504_007;

    /// <summary>
    /// Only this pair is written now. The file records the value that was there before it, so
    /// restore puts back exactly that.
    /// </summary>
    public static readonly IReadOnlyList<(uint Id, uint Value)> Settings =
    [
        (PreferredPstateId, PstatePreferMax)
    ];

    /// <summary>
    /// These ids are never written any more. They are kept only so Load accepts old entries and
    /// restore can undo them.
    /// </summary>
    public static readonly IReadOnlyList<uint> LegacyIds = [PrerenderLimitId, VsyncModeId];

    /// <summary>One recorded setting: what the profile held before the pack wrote <c>Written</c>.
    /// Entries without <c>Written</c> are legacy state.</summary>
    public sealed record Entry(string Exe, uint Id, bool Present, uint Value, string? GameId = null, uint? Written = null);

    public enum Outcome { Applied, NoDriver, NoProfile, Failed }

    /// <summary>The games currently holding recorded settings - one entry per game and executable.</summary>
    public IReadOnlyList<ArmedGame> ArmedGames => Load()
        .GroupBy(e => (e.GameId ?? e.Exe) + "|" + e.Exe.ToLowerInvariant())
        .Select(g => new ArmedGame(g.First().GameId ?? g.First().Exe, g.First().Exe, null))
        .ToList();

    private static bool KnownId(uint id) =>
        Settings.Any(s => s.Id == id) || LegacyIds.Contains(id);

    /// <summary>
    /// Accepts 1 to 110 letters, digits, '-', '.', '_', ':' or the other characters an exe name may hold
    /// (a user-added game is "user:" plus its exe). Null and empty are rejected.
    /// </summary>
    private static bool ValidGameId(string? id) =>
        id is { Length: > 0 and <= 110 } && id.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or ':' or ' ' or '(' or ')' or '+');

    private readonly INvidiaDrs _drs;
    private readonly string _statePath;
    private readonly object _gate = new();

    public NvidiaLevers(INvidiaDrs drs, string dataDir)
    {
        _drs = drs;
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    public string Id => "pc.nvidia";
    public bool Pending => Load().Count > 0;

    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(_statePath)) return new List<Entry>();
            // Entries that fail these checks are dropped here. The next Save then rewrites the
            // file without them, and they are never restored.
            return (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_statePath)) ?? new List<Entry>())
                .Where(e => e is not null && KnownId(e.Id) && AppLimiter.IsValidExe(e.Exe)
                            && (e.GameId is null || ValidGameId(e.GameId)))
                .ToList();
        }
        catch { return new List<Entry>(); }
    }

    private void Save(List<Entry> list)
    {
        // An empty list removes the file, so Pending reads false and no empty state is left
        // behind.
        if (list.Count == 0)
        {
            try { File.Delete(_statePath); }
            catch { }
            return;
        }

        DurableFile.WriteAllText(_statePath, JsonSerializer.Serialize(list));
    }

    public Task<LeverResult> ArmAsync(ArmedGame game, CancellationToken ct = default)
    {
        lock (_gate)
        {
            try { return Task.FromResult(ArmCore(game)); }
            catch { return Task.FromResult(LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed"))); }
        }
    }

    private LeverResult ArmCore(ArmedGame game)
    {
        var exe = game.Exe;
        if (!AppLimiter.IsValidExe(exe) || !ValidGameId(game.GameId))
            return LeverResult.Fail(Id, Text.Of("Lever.Reason.ReadFailed"));
        var list = Load();

        // Restore/current-state reads and writes are deliberately separate transactions. Legacy
        // entries are restored first; then a fresh write session captures the profile as it
        // actually exists now.
        if (list.Any(e => !e.Written.HasValue))
        {
            // This must finish before the Open below. DisarmWhere opens and closes its own
            // session, and the driver wrapper holds only one.
            var repair = DisarmWhere(e => !e.Written.HasValue);
            if (repair.Status == LeverStatus.Failed)
                return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));
            // Reload, because the repair saved a shorter list.
            list = Load();
        }

        // Already armed (still) - nothing to write; the state already holds the originals.
        if (list.Any(e => e.Exe == exe))
            return LeverResult.Already(Id, Text.Of("Lever.Reason.AlreadySet"));

        if (!_drs.Open()) return LeverResult.Skip(Id, Text.Of("Lever.Reason.NoNvidia"));

        try
        {
            // Capture the user's value *before* the first write. The matching disarm must disappear
            // only when it observes this same value back - any later user or driver adjustment gives a
            // fresh, genuinely-custom baseline instead of sharing an equality with the pack's value.
            if (!_drs.HasProfile(exe)) return LeverResult.Skip(Id, Text.Of("Lever.Reason.NoNvidiaProfile"));
            var writes = new List<Entry>();
            foreach (var (settingId, writtenValue) in Settings)
            {
                var original = _drs.Read(exe, settingId);
                if (original.Status == NvReadStatus.Error)
                    return LeverResult.Fail(Id, Text.Of("Lever.Reason.ReadFailed"));
                // Only settings the write would actually change get an entry. A profile that
                // already holds the value leaves no state, so disarm never removes the user's own
                // value.
                if (original.Status != NvReadStatus.Value
                    || original.Value != writtenValue)
                {
                    writes.Add(new Entry(
                        exe, settingId,
                        original.Status == NvReadStatus.Value,
                        original.Value,
                        game.GameId,
                        writtenValue));
                }
            }

            if (writes.Count == 0)
                return LeverResult.Already(Id, Text.Of("Lever.Reason.AlreadySet"));

            list.AddRange(writes);
            Save(list);          // captured values are durable BEFORE the first write

            var done = new List<Entry>();
            foreach (var e in writes)
            {
                // Stop at the first refused write, so done is always a prefix of writes.
                if (!_drs.Set(exe, e.Id, e.Written!.Value)) break;
                done.Add(e);
            }

            // Set only changes the session. Without a successful Save nothing reaches the driver,
            // so a failed Save is rolled back too.
            if (done.Count == writes.Count && _drs.Save())
                return new LeverResult(Id, LeverStatus.Applied, Text.Of("Lever.Reason.NextLaunch"));

            // Fail closed: return only driver values this attempt verifiably set to this process's
            // captured originals. Deletion is reserved for settings that have no profile-level row
            // of their own, never for a value inherited from the global/base profile.
            var notDone = writes.Except(done).ToList();
            // All stops at the first entry it cannot restore. When undone is false, every done
            // entry stays recorded so the next disarm can retry it.
            bool undone = done.All(RestoreOpen) && (done.Count == 0 || _drs.Save());

            // Settings that were never written have nothing to restore.
            list.RemoveAll(notDone.Contains);
            if (undone) list.RemoveAll(done.Contains);
            Save(list);
            return LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed"));
        }
        finally
        {
            _drs.Close();
        }
    }

    /// <summary>
    /// A null gameId disarms everything. Entries without a GameId only match that null case.
    /// </summary>
    public Task<LeverResult> DisarmAsync(string? gameId = null, CancellationToken ct = default)
    {
        lock (_gate)
        {
            try { return Task.FromResult(DisarmWhere(e => gameId is null || e.GameId == gameId)); }
            catch { return Task.FromResult(LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"))); }
        }
    }

    private LeverResult DisarmWhere(Func<Entry, bool> which)
    {
        var list = Load();
        var matched = list.Where(which).ToList();
        if (matched.Count == 0) return LeverResult.Already(Id);
        // The entries stay on disk, so a later run can still restore them.
        if (!_drs.Open()) return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));

        try
        {
            var restoreOpen = matched.Where(RestoreOpen).ToList();
            // The session is committed before entries are dropped. If the commit fails, all of
            // them are kept for a retry.
            if (restoreOpen.Count > 0 && !_drs.Save())
                return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));

            list.RemoveAll(restoreOpen.Contains);
            Save(list);
            // A partial restore reports failure; the entries left over are retried on the next
            // disarm or run.
            return restoreOpen.Count == matched.Count
                ? LeverResult.Gone(Id)
                : LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));
        }
        finally
        {
            _drs.Close();
        }
    }

    /// <summary>
    /// Returns true when the entry can be dropped from state, false to keep it for a retry.
    /// </summary>
    private bool RestoreOpen(Entry e)
    {
        // Without a profile there is nothing left to restore.
        if (!_drs.HasProfile(e.Exe)) return true;

        var current = _drs.Read(e.Exe, e.Id);
        if (current.Status == NvReadStatus.Error) return false;

        // The profile no longer holds the pack's value, so a user or the driver changed it since.
        // That value is kept, and the entry is dropped. Legacy entries skip this check and are
        // always restored.
        if (e.Written is { } written
            && (current.Status != NvReadStatus.Value || current.Value != written))
            return true;

        if (e.Present)
            return (current.Status == NvReadStatus.Value && current.Value == e.Value)
                || _drs.Set(e.Exe, e.Id, e.Value);

        // An original that was absent or inherited is restored by deleting the profile row.
        return current.Status == NvReadStatus.Absent || _drs.Delete(e.Exe, e.Id);
    }

    // --- sweep surface ---

    public Outcome Apply(string exe)
    {
        // The exe doubles as the game id. ArmAsync finishes synchronously, so GetResult
        // does not wait.
        var r = ArmAsync(new ArmedGame(exe, exe, null)).GetAwaiter().GetResult();
        return r.Status switch
        {
            LeverStatus.Applied or LeverStatus.AlreadyInPlace => Outcome.Applied,
            LeverStatus.NotApplicable when r.Reason?.Key == "Lever.Reason.NoNvidiaProfile" => Outcome.NoProfile,
            LeverStatus.NotApplicable => Outcome.NoDriver,
            _ => Outcome.Failed
        };
    }

    public bool Restore() => DisarmAsync(null).GetAwaiter().GetResult().Status == LeverStatus.Removed;
}
