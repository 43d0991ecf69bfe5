/*
 * Puts EcoQoS and a lower priority on running background sync and updater processes, and later
 * puts back each process's exact original priority and throttle bits. Before each write, the
 * process's origin is saved to a JSON state file, so a crash between the save and the write still
 * leaves an entry that can be restored. Every load checks that file against the current lists. All
 * public apply and restore paths hold one semaphore and go through Load and Save, so the file is
 * only read, changed and rewritten under that lock. IProcessEco is the OS boundary, and its
 * default members let a fake with only Find, SetEco and Restore still drive the full flow.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Games;

/// <summary>A running process, identified by (PID, path, start time).</summary>
public sealed record RunningApp(int Pid, string Exe, DateTime StartUtc);

/// <summary>
/// Priority class plus the throttle control and state masks read from a process; a restore uses all
/// three together.
/// </summary>
public sealed record EcoOrigin(int Priority, uint ThrottleControl, uint ThrottleState);

/// <summary>
/// The OS boundary, faked in tests.
/// </summary>
public interface IProcessEco
{
    /// <summary>
    /// Called by ApplyCore with the already filtered target names; every returned process is then
    /// handled one at a time.
    /// </summary>
    IReadOnlyList<RunningApp> Find(IReadOnlyCollection<string> exes);

    /// <summary>
    /// Only used by the default ApplyEco, where any non-null return counts as success.
    /// </summary>
    int? SetEco(RunningApp app);

    /// <summary>Puts the priority back on the (PID, path, start time) target.</summary>
    bool Restore(RunningApp app, int priority);

    /// <summary>Reads the current priority and throttle bits; null when the process cannot be read.
    /// Default for a fake that cannot read it.</summary>
    EcoOrigin? ReadOrigin(RunningApp app) => new(32, 0, 0);

    /// <summary>Puts EcoQoS (and a lower priority) on the process, starting from its origin.
    /// Default for a fake that only knows <see cref="SetEco"/>.</summary>
    bool ApplyEco(RunningApp app, EcoOrigin origin) => SetEco(app) is not null;

    /// <summary>The three-way restore. Default for a fake that cannot read it.</summary>
    EcoRestore RestoreOrigin(RunningApp app, EcoOrigin origin)
        => Restore(app, origin.Priority) ? EcoRestore.Restored : EcoRestore.Gone;
}

/// <summary>
/// EcoQoS on named background processes for the session only.
/// </summary>
public sealed class BackgroundEco
{
    /// <summary>The persisted state, so a power cut mid-session still restores.</summary>
    public const string StateFileName = "game.background.json";
    /// <summary>
    /// Stamped on every LeverResult this class returns.
    /// </summary>
    public const string LeverId = "pc.background";

    /// <summary>Background processes eligible for EcoQoS, and the only executables
    /// accepted back from the state file.</summary>
    public static readonly IReadOnlyList<string> Candidates =
    [
        "OneDrive.exe", "Dropbox.exe", "GoogleDriveFS.exe", "MEGAsync.exe",
        "pCloud.exe", "Nextcloud.exe", "iCloudDrive.exe",
        "MicrosoftEdgeUpdate.exe", "GoogleUpdate.exe",
        "AdobeARM.exe", "AdobeUpdateService.exe", "OneDriveStandaloneUpdater.exe",
        "FileCoAuth.exe", "DropboxUpdate.exe", "BraveUpdate.exe", "CoreSync.exe",
        "AdobeCollabSync.exe", "jusched.exe", "jucheck.exe",
        // Epic's background launcher and its helper
        "EpicGamesLauncher.exe", "EpicWebHelper.exe"
    ];

    /// <summary>Never eco'd under any condition, empty user exceptions included: voice,
    /// launchers, anti-cheat, peripherals, capture and system processes.</summary>
    public static readonly IReadOnlyList<string> Protected =
    [
        "Discord.exe", "ts3client_win64.exe", "TeamSpeak.exe", "mumble.exe",
        "Teams.exe", "ms-teams.exe", "Slack.exe", "Zoom.exe", "Skype.exe",
        "steam.exe", "steamwebhelper.exe", "Battle.net.exe", "EADesktop.exe",
        "EABackgroundService.exe", "UbisoftConnect.exe", "upc.exe", "GalaxyClient.exe",
        "RiotClientServices.exe", "EOSOverlayRenderer-Win64-Shipping.exe",
        "vgc.exe", "vgtray.exe", "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe",
        "BEService.exe", "FACEIT.exe", "faceitservice.exe",
        "lghub.exe", "lghub_agent.exe", "RazerCentralService.exe", "Razer Synapse 3.exe",
        "iCUE.exe", "obs64.exe", "explorer.exe", "dwm.exe", "csrss.exe", "svchost.exe",
        "audiodg.exe", "MsMpEng.exe"
    ];

    /// <summary>Priority classes accepted from the state file.</summary>
    private static readonly int[] AllowedPriorities =
    [
        (int)ProcessPriorityClass.BelowNormal,
        (int)ProcessPriorityClass.Idle,
        (int)ProcessPriorityClass.Normal,
        (int)ProcessPriorityClass.AboveNormal,
        (int)ProcessPriorityClass.High
    ];

    /// <summary>The throttle bits a stored origin may carry; an entry with any other
    /// control or state bit is dropped at load.</summary>
    private const uint KnownThrottleBits = 0x5;

    /// <summary>
    /// All process reads and writes go through this boundary, so tests can swap in a fake.
    /// </summary>
    private readonly IProcessEco _os;
    private readonly string _statePath;
    /// <summary>
    /// A single permit, so apply and restore never interleave their load, modify and save of the
    /// state file.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public BackgroundEco(IProcessEco os, string dataDir)
    {
        _os = os;
        // The state file lives directly under the data directory passed in.
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    /// <summary>Candidates minus the user's exceptions minus the protected list.
    /// The game executable itself is never an eco target.</summary>
    public static IReadOnlyList<string> Targets(
        IEnumerable<string> userExceptions, string gameExe)
        => [.. Candidates.Where(c =>
            !userExceptions.Contains(c, StringComparer.OrdinalIgnoreCase)
            && !Protected.Contains(c, StringComparer.OrdinalIgnoreCase)
            && !string.Equals(c, gameExe, StringComparison.OrdinalIgnoreCase))];

    /// <summary>Already eco: the EcoQoS control and state bit are both set and the
    /// priority class is IDLE (64) or BELOW_NORMAL (16384).</summary>
    public static bool AlreadyEco(EcoOrigin o)
        => (o.ThrottleControl & 1u) != 0
           && (o.ThrottleState & 1u) != 0
           && o.Priority is 64 or 16384;

    // ---- durable state -------------------------------------------------

    private sealed record Entry(
        int Pid, string Exe, DateTime StartUtc, int Priority,
        uint? Control = null, uint? StateMask = null)
    {
        /// <summary>The exact origin to restore.</summary>
        public EcoOrigin ToOrigin() => new(Priority, Control ?? 0, StateMask ?? 0);
    }

    private List<Entry> Load()
    {
        // A missing file, unreadable JSON or any I/O error all yield an empty list, which callers
        // treat as nothing pending. For example, a stored Control of 2 gives 2 & ~0x5 = 2, so that
        // entry is dropped; Control 4 or 5 passes.
        try
        {
            if (!File.Exists(_statePath)) return [];
            // Re-validated at load: entries outside the current lists, priorities
            // or known throttle bits are dropped. Old files without Control/StateMask
            // deserialize to null.
            return (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_statePath)) ?? [])
                .Where(e => e is not null
                    && Candidates.Contains(e.Exe, StringComparer.OrdinalIgnoreCase)
                    && !Protected.Contains(e.Exe, StringComparer.OrdinalIgnoreCase)
                    && AllowedPriorities.Contains(e.Priority)
                    && ((e.Control ?? 0) & ~KnownThrottleBits) == 0
                    && ((e.StateMask ?? 0) & ~KnownThrottleBits) == 0)
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// Always writes the whole list, so the file mirrors the in-memory list after every change.
    /// </summary>
    private void Save(List<Entry> list)
    {
        // Nothing to remember: remove the file rather than leave an empty marker.
        if (list.Count == 0)
        {
            // Delete errors are ignored; a file left behind is simply read again on the next Load.
            try { File.Delete(_statePath); } catch { }
            return;
        }
        // Replaces the previous contents with the full serialized list.
        DurableFile.WriteAllText(_statePath, JsonSerializer.Serialize(list));
    }

    /// <summary>Executables with an entry that is not yet restored.</summary>
    public IReadOnlyList<string> Pending() => [.. Load().Select(e => e.Exe)];

    // ---- apply / restore ------------------------------------------------

    /// <summary>The general lever path: the targets minus the user's exceptions,
    /// with no game processes excluded by PID.</summary>
    public async Task<IReadOnlyList<string>> ApplyAsync(
        IEnumerable<string> userExceptions, string gameExe, CancellationToken ct = default)
    {
        // Awaited outside the try, so a cancelled wait throws without releasing a permit it never
        // took.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // Passes no PIDs, so only the game's executable name keeps a process out. The returned
        // names can repeat when several instances were changed.
        try { return ApplyCore(userExceptions, gameExe, []).Eco; }
        finally { _lock.Release(); }
    }

    /// <summary>The session path: EcoQoS is put on the target processes running
    /// right now, never on the game's own processes.</summary>
    public async Task<LeverResult> ApplyForAsync(
        SessionContext ctx, IEnumerable<string> userExceptions,
        CancellationToken ct = default)
    {
        // Same lock pattern as ApplyAsync; cancellation here throws rather than producing a
        // LeverResult.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var core = ApplyCore(userExceptions, ctx.GameExe, ctx.GamePids);
            // Precedence is any success, then write failure, then already set, then skip. So one
            // success plus one failure still reports Applied. Distinct collapses two changed
            // OneDrive.exe instances into one name in the detail text.
            return core.Eco.Count > 0
                ? new LeverResult(LeverId, LeverStatus.Applied,
                                  Localization.Text.Of("Lever.BackgroundDetail",
                                      string.Join(", ", core.Eco.Distinct())))
                : core.WriteFailed
                    // The writes were refused: a write failure, never a softened skip.
                    ? LeverResult.Fail(LeverId, Localization.Text.Of("Lever.Reason.WriteFailed"))
                    : core.SawAlready
                        ? LeverResult.Already(LeverId,
                            Localization.Text.Of("Lever.Reason.AlreadySet"))
                        : LeverResult.Skip(LeverId,
                            Localization.Text.Of("Lever.Reason.NothingRunning"));
        }
        catch { return LeverResult.Fail(LeverId, Localization.Text.Of("Lever.Reason.WriteFailed")); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Returns the executables changed in this call, whether any target was already in EcoQoS, and
    /// whether any write was refused.
    /// </summary>
    private (List<string> Eco, bool SawAlready, bool WriteFailed) ApplyCore(
        IEnumerable<string> userExceptions, string gameExe,
        IReadOnlyCollection<int> gamePids)
    {
        // Loaded once and kept in memory across the loop, with Save called after each change so
        // the file never lags behind.
        var list = Load();
        var done = new List<string>();
        var sawAlready = false;
        var writeFailed = false;

        foreach (var app in _os.Find(Targets(userExceptions, gameExe)))
        {
            // A game process is skipped by PID even when its executable name is a target.
            if (gamePids.Contains(app.Pid)) continue;
            // Matching on PID and start time means a reused PID with a new start time is treated
            // as a new process.
            if (list.Any(e => e.Pid == app.Pid && e.StartUtc == app.StartUtc))
                continue; // already recorded: write-once, untouched below
            // A target already in EcoQoS is skipped: nothing is recorded, so the
            // undo never strips EcoQoS from something we never touched.
            var origin = _os.ReadOrigin(app);
            // An unreadable origin is skipped silently: nothing is recorded and it does not count
            // as a failure.
            if (origin is null) continue;
            // Control 1, state 1 and priority 16384 counts as already in EcoQoS and only sets the
            // flag. Control 1, state 1 and priority 32 is not, so it gets recorded and changed.
            if (AlreadyEco(origin)) { sawAlready = true; continue; }
            // The origin is recorded and persisted before the write, so dying
            // between them still leaves a restorable entry. After a failed write
            // the entry is dropped unless rolling back was refused.
            var entry = new Entry(app.Pid, app.Exe, app.StartUtc, origin.Priority,
                origin.ThrottleControl, origin.ThrottleState);
            list.Add(entry);
            // Saved before ApplyEco, so the entry is already on disk if the process dies
            // mid-write.
            Save(list);
            if (_os.ApplyEco(app, origin))
            {
                done.Add(app.Exe);
            }
            else
            {
                // If the rollback reports Restored or Gone, the entry is removed. If it reports
                // Failed, the entry stays so a later restore retries it.
                if (_os.RestoreOrigin(app, origin) != EcoRestore.Failed)
                {
                    list.Remove(entry);
                    Save(list);
                }
                // Set even when the rollback succeeded, because the eco write itself was refused.
                writeFailed = true;
            }
        }

        return (done, sawAlready, writeFailed);
    }

    /// <summary>The undo: restore what this app changed, put each value back into
    /// the process's current state, then forget the state.</summary>
    public async Task<int> RestoreAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // Returns only the count actually put back; entries still pending are not reported here.
        try { return RestoreCore().PutBack; }
        finally { _lock.Release(); }
    }

    /// <summary>The tri-state restore: a refused process stays recorded and in
    /// <see cref="Pending"/>; Gone only once nothing is left pending.</summary>
    public async Task<LeverResult> RestoreResultAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With no entries, this returns Already without touching any process.
            if (Load().Count == 0) return LeverResult.Already(LeverId);
            var (putBack, stillPending) = RestoreCore();
            // Gone only when every entry was restored or had exited. One Failed entry makes the
            // whole result Fail.
            return stillPending == 0
                ? LeverResult.Gone(LeverId)
                : LeverResult.Fail(LeverId,
                    Localization.Text.Of("Lever.Reason.RestorePending"));
        }
        catch { return LeverResult.Fail(LeverId, Localization.Text.Of("Lever.Reason.RestorePending")); }
        finally { _lock.Release(); }
    }

    /// <summary>(PutBack, StillPending): Gone targets (process exited) are dropped;
    /// a Failed restore keeps the entry recorded and in <see cref="Pending"/>.</summary>
    private (int PutBack, int StillPending) RestoreCore()
    {
        var restored = 0;
        var keep = new List<Entry>();
        // Each entry is handled on its own, so one refused process does not stop the others.
        foreach (var e in Load())
        {
            EcoRestore outcome;
            // Passes the stored PID, path and start time as the target identity. An exception is
            // treated like a refused restore, so the entry is kept.
            try { outcome = _os.RestoreOrigin(new RunningApp(e.Pid, e.Exe, e.StartUtc), e.ToOrigin()); }
            catch { outcome = EcoRestore.Failed; }
            // Gone matches neither case, so entries for exited processes are dropped without being
            // counted.
            switch (outcome)
            {
                case EcoRestore.Restored: restored++; break;
                case EcoRestore.Failed: keep.Add(e); break;
            }
        }
        // For entries that end Restored, Gone and Failed, this saves one entry and returns (1, 1).
        // An empty keep list deletes the file.
        Save(keep);
        return (restored, keep.Count);
    }
}
