using System.Diagnostics;
using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Games;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Wifi;
using Microsoft.Win32;
using System.Security.Principal;
using DisplayOutcome = PelbeVan.Core.Pc.DisplayRefresh.Outcome;
using NvidiaOutcome = PelbeVan.Core.Gpu.NvidiaLevers.Outcome;
using GameLimit = PelbeVan.Core.Games.GameLimit;
using FrameLimit = PelbeVan.Core.Frames.GameLimit;
using Verdict = PelbeVan.Core.Frames.Verdict;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// Runs the game experience: watches for the known games, measures each session, and arms
/// the bounded PC and network levers while a game runs. Everything slow stays off the UI thread.
/// </summary>
public sealed class GameHost : IDisposable
{
    private readonly AppServices _s;
    private readonly Func<TrayIcon?> _tray;
    private readonly System.Windows.Threading.DispatcherTimer _poll;
    private bool _polling;
    /// The process priority we replaced, so it can be given back.
    private ProcessPriorityClass? _previousPriority;
    private IFrameSource? _frames;
    private CancellationTokenSource? _gpuCts;
    private bool? _sessionLevers;
    private bool _mixed;
    private DateTime? _suspendedGameStart;
    private (string?, DateTime?, bool, bool, bool, bool, string)? _lastSyncKey;
    private CancellationTokenSource? _netCts;
    private bool? _sameAccount;
    private bool _sameAccountRead;
    private CancellationTokenSource? _uploadCts;

    internal Task LimitsTask { get; private set; } = Task.CompletedTask;
    internal Task StartupCleanup { get; init; } = Task.CompletedTask;
    internal Task MeasureTask { get; private set; } = Task.CompletedTask;
    internal Task NetTask { get; private set; } = Task.CompletedTask;
    public IReadOnlyList<LeverResult> LeverResults { get; private set; } = Array.Empty<LeverResult>();
    internal Task LeversTask { get; private set; } = Task.CompletedTask;
    internal Task StopTask { get; private set; } = Task.CompletedTask;

    public GameHost(AppServices services, Func<TrayIcon?> tray)
    {
        _s = services;
        _tray = tray;
        _poll = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = GameDetector.PollInterval };
        // PollAsync catches every exception, so nothing escapes this async handler.
        _poll.Tick += async (_, _) => await PollAsync();
        // The detector can raise these from the poll running on a pool thread, so the handlers are
        // posted to the UI thread.
        _s.Detector.Started += m => Ui.Post(() => OnStarted(m));
        _s.Detector.Stopped += (m, end) => Ui.Post(() => OnStopped(m, end));
        // The profile reconciles on every settings change.
        _s.GameSettingsChanged += () => Ui.Post(Apply);
    }

    /// GPU load samples of the running session.
    private readonly List<double> _gpuSamples = new();

    /// The game named in the foreground right now, or null on the desktop.
    public GameMatch? InGame { get; private set; }

    /// The game whose profile is running, or null.
    public GameMatch? Active { get; private set; }

    public GameSummary? LastSummary { get; private set; }
    public event Action? Changed;

    /// Whether the game profile is on and licensed - the one question "are the levers live?".
    public bool Enabled => _s.GameSettings.ProfileEnabled
        && _s.Features.Allows(Feature.GameProfile);

    public static GameHost? Instance { get; private set; }

    public void Start()
    {
        Instance = this;
        try { SystemEvents.PowerModeChanged += OnPowerModeChanged; }
        catch (Exception ex) { App.LogError(ex); }
        DisarmIfOnBattery();
        Apply();
    }

    /// <summary>
    /// A power status change, such as the charger being unplugged: on battery, armed GPU
    /// preferences are withdrawn.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.StatusChange) DisarmIfOnBattery();
    }

    private void DisarmIfOnBattery()
    {
        // Only admin runs arm GPU levers, so there is nothing to withdraw otherwise.
        if (!_s.Facts.IsAdministrator) return;
        bool? onBattery;
        try { onBattery = _s.PcProbe.OnBatteryNow(); }
        catch { return; }
        // An unknown power state counts as not on battery.
        if (onBattery != true) return;
        // Nothing is armed, so no task is started.
        if (!_s.Nvidia.Pending && !_s.GpuPref.Pending) return;
        _ = Task.Run(async () =>
        {
            try { if (_s.Nvidia.Pending) await _s.Nvidia.DisarmAsync(null); }
            catch (Exception ex) { App.LogError(ex); }
            try { if (_s.GpuPref.Pending) await _s.GpuPref.DisarmAsync(null); }
            catch (Exception ex) { App.LogError(ex); }
        });
    }

    /// <summary>Tests only: each test installs its own settings file.</summary>
    internal static void ResetInstanceForTests() => Instance = null;

    public void Apply()
    {
        _poll.Start();
        if (Enabled) { if (InGame is { } m && Active is null) StartProfile(m); }
        else if (Active is { } cur) StopProfile(cur, DateTime.UtcNow);
        // SyncLevers returns early when nothing relevant changed, so running it on every settings
        // change is cheap.
        if (Active is not null) SyncLevers();
        DisarmAllIfOff();
        Changed?.Invoke();
    }

    /// <summary>One poll, off the UI thread. A failed native probe must never kill the timer.</summary>
    private async Task PollAsync()
    {
        // Timer ticks keep arriving while a poll awaits. The flag is only touched on the UI
        // thread, so overlapping ticks are skipped without a lock.
        if (_polling) return;
        _polling = true;
        try { await Task.Run(() => _s.Detector.Poll(DateTime.UtcNow)); }
        catch (Exception ex) { App.LogError(ex); }
        finally { _polling = false; }
    }

    /// <summary>
    /// A game appeared: the app goes discreet for as long as it runs, and the profile starts
    /// when it is enabled.
    /// </summary>
    internal void OnStarted(GameMatch m)
    {
        // Only the first game becomes InGame; a second start while one runs leaves it and the
        // lowered priority in place.
        if (InGame is null) { InGame = m; Discreet(true); RenderGate.Update(); }
        // Starts InGame, which may be the earlier game rather than m.
        if (Enabled && Active is null) StartProfile(InGame);
        Changed?.Invoke();
    }

    /// <summary>The game went away: the levers stop and everything is restored.</summary>
    internal void OnStopped(GameMatch m, DateTime endUtc)
    {
        if (Active is { } cur) StopProfile(cur, endUtc);
        if (InGame is null) return;
        InGame = null;
        _suspendedGameStart = null;
        Discreet(false);
        RenderGate.Update();
        Changed?.Invoke();
    }

    /// <summary>
    /// Makes room on the machine while a game has it: the process runs below normal, and
    /// restoring gives back what it was before rather than plain normal.
    /// </summary>
    private void Discreet(bool on)
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            if (on)
            {
                // ??= keeps the first saved priority, so a second call does not store BelowNormal
                // as the one to give back.
                _previousPriority ??= me.PriorityClass;
                me.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            else if (_previousPriority is { } back)
            {
                me.PriorityClass = back;
                _previousPriority = null;
            }
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Current priority, for the tests.</summary>
    internal static ProcessPriorityClass CurrentPriority()
    {
        using var me = Process.GetCurrentProcess();
        return me.PriorityClass;
    }

    /// One GPU load sample every this long while a game runs - coarse on purpose: GPU load is
    /// a workload condition, not a stream like frame times.
    internal static TimeSpan GpuSampleInterval = TimeSpan.FromSeconds(10);

    /// How long after a session starts the network levers follow.
    internal static TimeSpan NetStartDelay = TimeSpan.FromSeconds(30);

    private void StartProfile(GameMatch m)
    {
        Active = m;
        GameSettings gs = _s.GameSettings;
        if (gs.FastCadence) _s.Monitor.SetGameMode(true);
        // Limit during game: uploaded once per session. Admin-only like the filter it needs.
        List<GameLimit> limits = gs.LimitDuringGame.Where(l => l.Enabled).ToList();
        if (limits.Count > 0 && _s.Facts.IsAdministrator
            && _s.Features.Allows(Feature.AppLimiter))
        {
            // Read on the UI thread before the task starts, so this task waits for the previous
            // game's teardown.
            Task? previousStop = StopTask;
            LimitsTask = Task.Run(async () =>
            {
                try { await StartupCleanup; } catch { /* the reset must not gate the limit */ }
                try { await previousStop; } catch { /* a failed earlier restore must not gate ours */ }
                // Cleanup is armed before the first filter is written.
                await ArmCleanupAsync();
                // The game's catalog executables and its own process go along with the limits.
                List<string> games = (_s.GameCatalog.Games.FirstOrDefault(g => g.Id == m.Id)?.Processes
                    ?? Array.Empty<string>()).Append(m.Exe).ToList();
                try
                {
                    OperationResult r = await _s.Limiter.SetSessionManyAsync(
                        limits.Select(l => (l.Exe, l.EffectiveBps)), games);
                    if (!r.Success)
                        App.LogError(new InvalidOperationException(
                            "Game limits: " + string.Join("; ", r.Messages)));
                }
                // The next round awaits this exact task, so it must not be left faulted.
                catch (Exception ex) { App.LogError(ex); }
                Ui.Post(() => Changed?.Invoke());
            });
        }
        StartMeasure(m);
        SyncLevers();
        Changed?.Invoke();
    }

    /// The frame verdict of the last finished session; null after a mixed one.
    public GameVerdict? LastVerdict { get; private set; }

    private void StartMeasure(GameMatch m)
    {
        // A null state lets the session's first NoteLevers set it without marking the session
        // mixed.
        _sessionLevers = null;
        _mixed = false;
        lock (_gpuSamples) _gpuSamples.Clear();
        // Resolved once at start. With no process found, the frame source is not started and the
        // sampling loop never runs.
        IReadOnlyList<int> pids = _s.GamePids(m.Exe);
        IFrameSource src = _s.NewFrameSource();
        _frames = src;
        _gpuCts = new CancellationTokenSource();
        CancellationToken ct = _gpuCts.Token;
        // Per-session classification state starts empty.
        try { _s.Throttle.Reset(); }
        catch (Exception ex) { App.LogError(ex); }
        // Attaching the frame source can be slow, so it runs off the UI thread.
        MeasureTask = Task.Run(async () =>
        {
            try { await StartupCleanup; }
            catch { /* the startup reset awaits this already */ }
            try { if (pids.Count > 0 && !ct.IsCancellationRequested) src.Start(pids); }
            catch (Exception ex) { App.LogError(ex); }
            while (!ct.IsCancellationRequested && pids.Count > 0)
            {
                try
                {
                    double? v = _s.GpuLoad.Sample(pids);
                    if (v is { } o) lock (_gpuSamples) _gpuSamples.Add(o);
                    // Power state with the same tick.
                    bool? battery; try { battery = _s.PcProbe.OnBatteryNow(); } catch { battery = null; }
                    _s.Throttle.Sample(battery);
                    // On cancellation the delay throws OperationCanceledException, which ends the
                    // loop. Any other failure also ends sampling for the rest of the session.
                    await Task.Delay(GpuSampleInterval, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { App.LogError(ex); break; }
            }
        });
    }

    /// One verdict cannot separate the two lever states, so a match where they were toggled
    /// mid-way records no paired statement.
    private void NoteLevers(bool on)
    {
        // On then off marks the session mixed; the same state noted twice does not.
        if (_sessionLevers is { } was && was != on) _mixed = true;
        _sessionLevers = on;
    }

    /// A manual lever dialog is about to open: the profile steps back for this game.
    /// Restored when the game goes away.
    public void SuspendForThisGame()
    {
        // Keyed to the game's start time, so a new launch has a different start time and is not
        // suspended.
        _suspendedGameStart = (Active ?? InGame)?.StartUtc;
        // The suspension is set first, so a delayed network apply sees it when it wakes.
        StopUploadWatch();
        CancelNet();
        Changed?.Invoke();
    }

    /// <summary>Suspend, and wait for work that was already in flight to wind down.</summary>
    public async Task SuspendForThisGameAsync()
    {
        SuspendForThisGame();
        // Bounded at 30 s: a slow lever may not hold the dialog open, and a
        // cancelled in-flight task is a normal outcome, not a fault.
        try
        {
            // WaitAsync throws TimeoutException after 30 s; it is logged, and the tasks themselves
            // keep running.
            await Task.WhenAll(LeversTask, NetTask, LimitsTask)
                      .WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            App.LogError(ex);
        }
    }

    /// The suspension is tied to the game it was made for - it does not stay in force for
    /// the next launch of the same game.
    public bool SuspendedForThisGame =>
        _suspendedGameStart is { } start
        && (Active ?? InGame) is { } g && g.StartUtc == start;

    /// <summary>
    /// Decides what the running levers must be, and starts a new round only when that differs
    /// from what the last round was started with.
    /// </summary>
    private void SyncLevers()
    {
        if (!_s.Facts.IsAdministrator) return;   // levers are admin-only; the panel says so
        GameMatch? game = Active;
        bool suspended = SuspendedForThisGame;
        bool wantPc = game is not null && _s.GameSettings.PcLevers && !suspended;
        bool wantNet = game is not null && _s.GameSettings.NetLevers && !suspended;
        bool dscp = wantNet && _s.GameSettings.NetDscp;
        // Whether the frame statistics still allow the PC levers for this game.
        bool leversForGame = wantPc && _s.FrameStats.LeversAllowed(game!.Id);

        // The disabled set takes part in the change check: toggling a lever off has to
        // re-apply even with the profile still running.
        string disabled = string.Join(",", _s.GameSettings.DisabledLevers.OrderBy(x => x, StringComparer.Ordinal));
        (string? game, DateTime? start, bool wantPc, bool wantNet, bool dscp, bool leversForGame, string disabled) key =
            (game?.Id, game?.StartUtc, wantPc, wantNet, dscp, leversForGame, disabled);
        // Tuple equality compares every element, so a null _lastSyncKey never matches. StopProfile
        // clears it so that the next session always starts a round, even when its key matches the
        // old one.
        if (key == _lastSyncKey) return;
        _lastSyncKey = key;

        if (game is not null) NoteLevers(leversForGame);
        // Copied on the UI thread, before the round runs on the pool.
        List<string> exceptions = _s.GameSettings.BackgroundExceptions.ToList();
        // Captured before LeversTask is replaced, so each round waits for the one before it rather
        // than for itself.
        Task? previous = LeversTask;
        Task? previousStop = StopTask;
        // Cancels a previous round's delayed network apply, so it cannot land after this round
        // decides differently.
        CancelNet();
        LeversTask = Task.Run(async () =>
        {
            // The startup reset, the previous round and the previous game's teardown run
            // first: the ledgers must never see an apply racing a revert.
            try { await StartupCleanup; } catch { /* startup reset still in flight */ }
            try { await previous; } catch { /* a faulted round must not wedge the next one */ }
            try { await previousStop; } catch { /* an old teardown failing must not wedge this game */ }
            List<LeverResult> results = new();
            try
            {
            // Re-checked here because a suspension may have arrived while this round waited for
            // earlier work.
            if (game is not null && (wantPc || wantNet) && !SuspendedForThisGame)
            {
                // Cleanup is armed BEFORE any change is written: a crash right after the
                // first switch must still restore on the next start.
                await ArmCleanupAsync();
                SessionContext ctx = Context(game);
                if (wantPc)
                {
                    results.AddRange(await ApplyPcAsync(game, ctx, leversForGame, exceptions));
                }
                else await RevertPcAsync();
                if (wantNet)
                {
                    await RemoveUserOffNetAsync();   // levers the user switched off are let go first
                    StartNet(game, ctx, dscp);
                }
                else await RevertNetAsync();
                // The session may have ended, or both switches gone off, while this ran.
                if (Active is null || !(_s.GameSettings.PcLevers || _s.GameSettings.NetLevers))
                    await RevertLeversAsync();
            }
            else
            {
                await RevertLeversAsync();
            }
            }
            catch (Exception ex) { App.LogError(ex); }
            // Replaces the whole list; the network results are appended later by StartNet.
            LeverResults = results;
            Ui.Post(() => Changed?.Invoke());
        });
    }

    private void StartNet(GameMatch game, SessionContext ctx, bool dscp)
    {
        CancelNet();
        CancellationTokenSource cts = new();
        _netCts = cts;
        NetTask = Task.Run(async () =>
        {
            List<LeverResult> results = new();
            try
            {
                // A zero delay skips the wait entirely.
                if (NetStartDelay > TimeSpan.Zero)
                    await Task.Delay(NetStartDelay, cts.Token);
                // The session is identified by its start time, so a relaunch of the same game does
                // not pass for the session this apply was scheduled for.
                if (cts.IsCancellationRequested || Active?.StartUtc != game.StartUtc
                    || SuspendedForThisGame)
                    return;   // the session ended or was suspended meanwhile

                results.AddRange(await ApplyNetAsync(game, ctx, dscp));
                // A new list is built instead of appending, so readers never see a list being
                // changed.
                LeverResults = LeverResults.Concat(results).ToList();
                Ui.Post(() => Changed?.Invoke());
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.LogError(ex); }
        });
    }

    private void CancelNet()
    {
        // Cancel can throw on a source already disposed; that is ignored so the reset still
        // completes.
        try { _netCts?.Cancel(); } catch { }
        _netCts?.Dispose();
        _netCts = null;
    }

    private SessionContext Context(GameMatch game)
    {
        IReadOnlyList<int> pids;
        // A failed process lookup gives an empty list, not a failed session.
        try { pids = _s.GamePids(game.Exe); } catch { pids = Array.Empty<int>(); }
        // The executable is resolved while it is still running, and kept for the next launch.
        string? path = null;
        try { path = _s.ExePaths?.PathOf(pids, game.Exe); }
        catch (Exception ex) { App.LogError(ex); }
        // Only a resolved path replaces the kept one; a failed lookup leaves the previous value.
        if (path is not null) _lastExePath = (game.Id, path);
        bool? battery;
        try { battery = _s.PcProbe.OnBatteryNow(); }
        catch { battery = null; }
        return new SessionContext(game.Id, game.Exe, pids, path, battery,
            _s.Facts.IsAdministrator, _s.Facts.WindowsBuild);
    }

    /// <summary>
    /// The PC levers in the order of the plan. The whole switch never raises on a failed
    /// lever: each result carries its own reason.
    /// </summary>
    private async Task<IReadOnlyList<LeverResult>> ApplyPcAsync(GameMatch game,
        SessionContext ctx, bool leversForGame, IReadOnlyList<string> exceptions)
    {
        List<LeverResult> results = new();
        // The session account is resolved once; a failure is "unknown".
        bool? sameAccount = SameAccount();
        PcProfile profile = _s.PcProbe.ReadQuick();
        IReadOnlyList<PcLeverDecision> plan = PcLeverPlan.Decide(new PcLeverInputs
        {
            Profile = profile,
            OnBattery = ctx.OnBattery,
            WindowsBuild = ctx.WindowsBuild,
            IsAdministrator = ctx.IsAdministrator,
            SameAccountAsSession = sameAccount,
            ExePathKnown = ctx.GameExePath is not null,
            Disabled = _s.GameSettings.DisabledLevers.ToList(),
        });

        // The results stay empty: the levers vetoed by the frame statistics report nothing.
        if (!leversForGame)
        {
            // The frame statistics voted the levers down for this game, so whatever an earlier
            // session had armed is withdrawn rather than left in place.
            await RevertPcAsync();
            await DisarmForGameAsync(game.Id);
            return results;
        }

        results.AddRange(await _s.Levers.ApplyPlannedAsync(plan));
        if (Armed(plan, "pc.display"))
        {
            LeverResult d = _s.Display.RaiseFor(ctx);
            // Only Applied counts as switched. A null reason or an unknown key maps to NotApplied.
            LastDisplayOutcome = d.Status == LeverStatus.Applied
                ? DisplayOutcome.Switched
                : d.Reason?.Key switch
                {
                    "Lever.Reason.ExclusiveFullscreen" => DisplayOutcome.ExclusiveFullscreen,
                    "Lever.Reason.DisplayMax" => DisplayOutcome.AlreadyAtMax,
                    "Lever.Reason.DisplayUnavailable" => DisplayOutcome.Unavailable,
                    _ => DisplayOutcome.NotApplied,
                };
            results.Add(d);
        }
        else
        {
            // A display switch left from an earlier round is undone when this plan drops the
            // lever.
            if (_s.Display.Pending) _s.Display.Restore();
            results.Add(Unplanned(plan, "pc.display"));
        }
        if (Armed(plan, "pc.background"))
            results.Add(await _s.Background.ApplyForAsync(ctx, exceptions));
        else
        {
            if (_s.Background.Pending().Count > 0) await _s.Background.RestoreAsync();
            results.Add(Unplanned(plan, "pc.background"));
        }
        ArmedGame armed = new(game.Id, game.Exe, ctx.GameExePath);
        // A lever not in this plan reverts whatever an earlier round armed for this game.
        LeverResult nv = Armed(plan, "pc.nvidia")
            ? await _s.Nvidia.ArmAsync(armed)
            : await DisarmedAs(_s.Nvidia, game.Id, Unplanned(plan, "pc.nvidia"));
        // Unlike the display, AlreadyInPlace also counts as applied here.
        LastNvidiaOutcome = nv.Status is LeverStatus.Applied or LeverStatus.AlreadyInPlace
            ? NvidiaOutcome.Applied
            : nv.Reason?.Key switch
            {
                "Lever.Reason.NoNvidia" => NvidiaOutcome.NoDriver,
                "Lever.Reason.NoNvidiaProfile" => NvidiaOutcome.NoProfile,
                _ => NvidiaOutcome.Failed,
            };
        results.Add(nv);
        results.Add(Armed(plan, "pc.gpupref")
            ? await _s.GpuPref.ArmAsync(armed)
            : await DisarmedAs(_s.GpuPref, game.Id, Unplanned(plan, "pc.gpupref")));
        return results;
    }

    /// <summary>Whether the plan applies the lever.</summary>
    private static bool Armed(IReadOnlyList<PcLeverDecision> plan, string id) =>
        plan.FirstOrDefault(d => d.Id == id) is { Applies: true };

    /// <summary>The plan's own status and reason for a lever it does not apply.</summary>
    private static LeverResult Unplanned(IReadOnlyList<PcLeverDecision> plan, string id)
    {
        PcLeverDecision? d = plan.FirstOrDefault(x => x.Id == id);
        // A lever absent from the plan is reported as failed with no reason.
        return d is null ? LeverResult.Fail(id, null) : new LeverResult(d.Id, d.Status, d.Reason);
    }

    /// <summary>The session account, read once.</summary>
    private bool? SameAccount()
    {
        // The separate flag tells "not read yet" apart from a read that gave null.
        if (_sameAccountRead) return _sameAccount;
        try { _sameAccount = _s.SessionAccount.SameAsSessionUser(); }
        catch { _sameAccount = null; }
        _sameAccountRead = true;
        return _sameAccount;
    }

    /// <summary>
    /// The last resolved executable per game: arming for the next launch reuses it, and a
    /// value that does not match the game is never offered.
    /// </summary>
    private (string Id, string Path)? _lastExePath;

    public DisplayOutcome? LastDisplayOutcome { get; private set; }
    public NvidiaOutcome? LastNvidiaOutcome { get; private set; }

    /// <summary>
    /// Arms the per-game GPU levers for the next launch from the configured state. A failure
    /// is logged; the next round heals it.
    /// </summary>
    private async Task ArmForNextLaunchAsync(GameMatch game)
    {
        if (!_s.Facts.IsAdministrator || !Enabled || !_s.GameSettings.PcLevers) return;
        try
        {
            bool? sameAccount = SameAccount();
            // The kept path is only offered for the game it was resolved for.
            string? path = _lastExePath is { } kept && kept.Id == game.Id ? kept.Path : null;
            bool? battery; try { battery = _s.PcProbe.OnBatteryNow(); } catch { battery = null; }
            IReadOnlyList<PcLeverDecision> plan = PcLeverPlan.Decide(new PcLeverInputs
            {
                Profile = _s.PcProbe.ReadQuick(),
                OnBattery = battery,
                WindowsBuild = _s.Facts.WindowsBuild,
                IsAdministrator = true,
                SameAccountAsSession = sameAccount,
                ExePathKnown = path != null,
                Disabled = _s.GameSettings.DisabledLevers.ToList(),
            });
            ArmedGame armed = new(game.Id, game.Exe, path);
            if (plan.Any(d => d.Id == "pc.nvidia" && d.Applies)) await _s.Nvidia.ArmAsync(armed);
            if (plan.Any(d => d.Id == "pc.gpupref" && d.Applies)) await _s.GpuPref.ArmAsync(armed);
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Withdraws an armed GPU lever once this game needs it no more.</summary>
    private static async Task<LeverResult> DisarmedAs(IArmedLever lever, string gameId,
        LeverResult planned)
    {
        if (lever.ArmedGames.Any(g => g.GameId == gameId))
            await lever.DisarmAsync(gameId);
        return planned;
    }

    /// <summary>Withdraws both GPU levers this game was armed with.</summary>
    private async Task DisarmForGameAsync(string gameId)
    {
        // The two reverts are independent - an exception in one must reach the diagnostics
        // without cancelling the other.
        try
        {
            if (_s.Nvidia.ArmedGames.Any(g => g.GameId == gameId))
                await _s.Nvidia.DisarmAsync(gameId);
        }
        catch (Exception ex) { App.LogError(ex); }
        try
        {
            if (_s.GpuPref.ArmedGames.Any(g => g.GameId == gameId))
                await _s.GpuPref.DisarmAsync(gameId);
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>
    /// With the profile or the PC levers off, every armed GPU lever is let go.
    /// </summary>
    private void DisarmAllIfOff()
    {
        if (!_s.Facts.IsAdministrator) return;
        // Nothing is withdrawn while the profile and the PC levers are both on.
        if (Enabled && _s.GameSettings.PcLevers) return;
        if (!_s.Nvidia.Pending && !_s.GpuPref.Pending) return;
        // Chained after the running round and installed as the new LeversTask, so the next round
        // waits for this disarm.
        Task? previous = LeversTask;
        LeversTask = Task.Run(async () =>
        {
            try { await previous; } catch { /* a faulted previous round must not wedge this one */ }
            try { if (_s.Nvidia.Pending) await _s.Nvidia.DisarmAsync(null); }
            catch (Exception ex) { App.LogError(ex); }
            try { if (_s.GpuPref.Pending) await _s.GpuPref.DisarmAsync(null); }
            catch (Exception ex) { App.LogError(ex); }
        });
    }

    private static LeverResult UserOff(string id) => new(id, LeverStatus.NotApplicable,
        Text.Of("Lever.Reason.UserOff"));

    private async Task<IReadOnlyList<LeverResult>> ApplyNetAsync(GameMatch game,
        SessionContext ctx, bool dscp)
    {
        List<LeverResult> results = new();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        IReadOnlyList<SpeedTestRecord> tests = _s.SpeedHistory.Items;
        UploadGuardLever guard = _s.UploadGuard;
        guard.UplinkBps = UploadRules.UplinkFrom(tests, now);
        guard.ExtraProtected = (_s.GameCatalog.Games
            .FirstOrDefault(g => g.Id == game.Id)?.Processes ?? Array.Empty<string>()).ToList();
        guard.TrafficAvailable = _s.Traffic.IsRunning;   // a source that is down is no reading
        if (_s.GameSettings.IsLeverOn("net.upload"))
        {
            results.Add(await guard.ApplyAsync(ctx));
            // An applied guard is re-checked while it runs.
            if (results[^1].Status == LeverStatus.Applied) StartUploadWatch();
        }
        else
        {
            StopUploadWatch();
            if (guard.Pending || guard.Armed) await guard.RestoreAsync();
            results.Add(UserOff("net.upload"));
        }
        // The measured downlink, or none - never a constant.
        _s.Delivery.DownlinkBps = tests
            .Where(r => r.DownMbps > 0
                && now - r.AtUtc <= UploadRules.MaxTestAge
                && r.AtUtc <= now.AddMinutes(5))
            .OrderByDescending(r => r.AtUtc)
            .Select(r => (double?)(r.DownMbps * 1e6)).FirstOrDefault();
        if (_s.GameSettings.IsLeverOn("net.updates"))
            results.Add(await _s.Delivery.ApplyAsync(ctx));
        else
        {
            if (_s.Delivery.Pending) await _s.Delivery.RestoreAsync();
            results.Add(UserOff("net.updates"));
        }
        // The Wi-Fi lever has no user switch here; it is applied on every round.
        results.Add(await _s.WifiLever.ApplyAsync(ctx));
        if (dscp) results.Add(await _s.Dscp.ApplyAsync(ctx));
        else if (_s.Dscp.Pending) await _s.Dscp.RestoreAsync();
        return results;
    }

    private void StartUploadWatch()
    {
        // Stops any earlier watch first, so only one watch ticks at a time.
        StopUploadWatch();
        CancellationTokenSource cts = new();
        _uploadCts = cts;
        // Fire and forget still logs: nothing may escape to the process-wide handler.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The delay comes first, so the first check runs one interval after the guard
                    // applied.
                    await Task.Delay(UploadGuardLever.TickInterval, cts.Token);
                    var tick = await _s.UploadGuard.TickAsync(_s.Traffic.Last, cts.Token);
                    if (tick.Applied.Count > 0)
                        Ui.Post(() => Changed?.Invoke());
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.LogError(ex); }
        });
    }

    private void StopUploadWatch()
    {
        try { _uploadCts?.Cancel(); } catch { }
        // The old source is dropped, not disposed; its loop sees the cancel and exits.
        _uploadCts = null;
    }

    /// <summary>
    /// Reverts the PC levers: the display, the planned levers and the background apps.
    /// </summary>
    private async Task RevertPcAsync()
    {
        if (_s.Display.Pending) _s.Display.Restore();
        if (_s.Levers.Pending().Count > 0) await _s.Levers.RevertAsync();
        if (_s.Background.Pending().Count > 0) await _s.Background.RestoreAsync();
    }

    /// <summary>
    /// Network levers the user switched off are restored before the others are applied.
    /// </summary>
    private async Task RemoveUserOffNetAsync()
    {
        if (!_s.GameSettings.IsLeverOn("net.upload"))
        {
            StopUploadWatch();   // the watch follows the switch too
            try { if (_s.UploadGuard.Pending || _s.UploadGuard.Armed) await _s.UploadGuard.RestoreAsync(); }
            catch (Exception ex) { App.LogError(ex); }   // one failure may not skip the queue
        }
        if (!_s.GameSettings.IsLeverOn("net.updates"))
        {
            try { if (_s.Delivery.Pending) await _s.Delivery.RestoreAsync(); }
            catch (Exception ex) { App.LogError(ex); }
        }
    }

    /// <summary>Reverts the network levers, each on its own.</summary>
    private async Task RevertNetAsync()
    {
        CancelNet();
        // Awaited after the cancel so that a delayed apply cannot finish after the restore below.
        try { await NetTask; } catch { }
        // The retest watch stops with the session.
        StopUploadWatch();
        try { if (_s.UploadGuard.Pending || _s.UploadGuard.Armed) await _s.UploadGuard.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }
        try { if (_s.Delivery.Pending) await _s.Delivery.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }
        try { if (_s.Dscp.Pending) await _s.Dscp.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }
    }

    private async Task RevertLeversAsync()
    {
        await RevertPcAsync();
        await RevertNetAsync();
        // The cleanup entry stays while GameSessionPending is set.
        try { if (!_s.GameSessionPending) await _s.GameCleanup.DisarmAsync(); }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>
    /// Writes the cleanup entry before anything changes, naming this executable and this
    /// account. A failed write must not stop the session.
    /// </summary>
    private async Task ArmCleanupAsync()
    {
        try
        {
            // The user's own account: the entry names this account and nobody else's.
            string sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
            await _s.GameCleanup.ArmAsync(Environment.ProcessPath, sid);
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Ordered profile termination: the measurement is stopped, the levers are
    /// reverted, then the session is recorded and summarised.</summary>
    private void StopProfile(GameMatch m, DateTime endUtc)
    {
        if (Active is null) return;
        GameMatch game = Active;
        // The suspension is consumed with the game it belonged to.
        bool wasSuspended = SuspendedForThisGame;
        // Cleared before the teardown task starts, so a SyncLevers arriving meanwhile sees no game
        // and reverts instead of applying.
        Active = null;
        _suspendedGameStart = null;
        _lastSyncKey = null;
        LeverResults = Array.Empty<LeverResult>();
        CancelNet();
        StopUploadWatch();
        // Captured now: a new session may replace these tasks before the teardown runs.
        Task pendingLimits = LimitsTask;
        // The session's throttle picture is latched here.
        try
        {
            ThrottleSummary? throttle = _s.Throttle.Summary(DateTime.UtcNow);
            if (throttle is not null) _s.LastThrottle = throttle;
        }
        catch (Exception ex) { App.LogError(ex); }
        // Back to the idle cadence even if the page was never opened.
        _s.Monitor.SetGameMode(false);
        Changed?.Invoke();
        IFrameSource? frames = _frames;
        _frames = null;
        _gpuCts?.Cancel();
        // A session that never noted a lever state, for example without admin rights, is recorded
        // as levers off.
        bool levers = _sessionLevers ?? false;
        bool mixed = _mixed;
        Task measure = MeasureTask;
        Task pendingLevers = LeversTask;
        StopTask = Task.Run(async () =>
        {
            try
            {
                // The sampling loop has ended before the frame source stops and the samples are
                // averaged.
                try { await measure; } catch { }
                FrameStats? stats = frames?.Stop();
                double? gpuLoad;
                lock (_gpuSamples)
                    gpuLoad = _gpuSamples.Count <= 0 ? null : Math.Round(_gpuSamples.Average());
                // Limits finish first: their queued work would otherwise run after our
                // restore and strand the game's filter.
                try { await pendingLimits; } catch { }
                try
                {
                    // Runs even if no limits were set; the removal is not conditional on
                    // LimitsTask.
                    await _s.Limiter.RemoveSessionLimitsAsync();
                }
                catch (Exception ex) { App.LogError(ex); }
                // A lever round still in flight is joined before the revert.
                try { await pendingLevers; } catch { }
                await RevertLeversAsync();

            // Flushed first, so the summary built from the history includes the last samples.
            _s.History.Flush();
            GameSummary summary = GameSummary.Build(m.Name, m.StartUtc, endUtc, _s.History);
            _s.History.RecordGameSession(summary);
            LastSummary = summary;
            // Any outage, 1% loss or more, or three or more spikes counts as a troubled
            // connection.
            bool networkTrouble = summary.Outages > 0 || summary.LossPct >= 1 || summary.Spikes >= 3;
            // No verdict from a mixed session: toggled levers leave no paired statement.
            LastVerdict = mixed ? null
                : _s.FrameStats.Record(game.Id, m.StartUtc, stats, levers, gpuLoad, networkTrouble);
            // Read after Record, so this session's result already counts towards the vote.
            if (!_s.FrameStats.LeversAllowed(game.Id)) await DisarmForGameAsync(game.Id);
            else if (!wasSuspended) await ArmForNextLaunchAsync(game);

            // Subordinate verdicts, both read from the game's own window; both may state nothing.
            Text? lineLoad = null, wifiAdvice = null;
            try
            {
                // The game's own catalog executables count too.
                IReadOnlyList<GameInfo> catalog = _s.GameCatalog.Games;
                List<string> games = (catalog
                    .FirstOrDefault(g => g.Id == game.Id)?.Processes ?? Array.Empty<string>())
                    .Append(m.Exe).ToList();
                LineLoadSummary line = LineLoadReport.Build(
                    _s.History.GetTopApps(m.StartUtc, endUtc, 10), endUtc - m.StartUtc, games);
                if (line.Top.Count > 0) lineLoad = line.Text;
                // The Wi-Fi advice reads the default route; without one no statement is made.
                TargetStats? route = _s.History.GetTargetStats(m.StartUtc, endUtc)
                    .FirstOrDefault(t => t.Role == TargetRole.Gateway);
                if (route is not null)
                    wifiAdvice = WifiGameAdvice.Evaluate(_s.WifiLever.OnWifi(),
                        route.Sent, route.Lost, route.MedianMs, route.P95Ms, route.JitterMs);
            }
            catch (Exception ex) { App.LogError(ex); }   // the subordinate verdicts must not cost the headline

            LastLineLoad = lineLoad; LastWifiAdvice = wifiAdvice;
            // Only the publish and the notification run on the UI thread.
            Ui.Post(() =>
            {
                Changed?.Invoke();
                // The tray is looked up again below, since it can be gone by the time this runs.
                if (_s.GameSettings.SummaryNotification && _tray() is not null
                    && _s.Alerts.TryTakeSlot(_s.MonitorSettings, NotificationState.AcceptsNotifications()))
                {
                    TrayIcon? t = _tray();
                    if (t is null) return;
                    // A mixed session has no verdict, so nothing is added.
                    string verdict = LastVerdict is null ? "" : " " + VerdictText(LastVerdict);
                    string fs = LastDisplayOutcome == DisplayOutcome.ExclusiveFullscreen
                        ? " " + Loc.T("Game.SummaryExclusive") : "";
                    // Concatenating a null string adds nothing, so absent lines drop out of the
                    // text.
                    string? lines = lineLoad is null ? null : " " + lineLoad;
                    string? wifi = wifiAdvice is null ? null : " " + wifiAdvice;
                    t.Notify(Loc.F("Game.SummaryTitle", m.Name),
                        SummaryText(summary) + verdict + fs + lines + wifi, false);
                }
            });
            }
            catch (Exception ex) { App.LogError(ex); }
        });
    }
    
    public Text? LastLineLoad { get; private set; }
    public Text? LastWifiAdvice { get; private set; }

    /// <summary>The frame verdict as one line of text.</summary>
    public static string VerdictText(GameVerdict v)
    {
        // 59.6 gives "60".
        static string N(double x) => Math.Round(x).ToString("0", Loc.Culture);
        // 4 gives "+4", -2.5 gives "−2.5" with a typographic minus, and 0 gives "0".
        static string P(double x) => (x > 0 ? "+" : x < 0 ? "−" : "") + Math.Abs(x).ToString("0.#", Loc.Culture);
        FrameSession session = v.Session;
        string verdict = v.Outcome switch
        {
            Verdict.NotMeasured => Loc.T("Frames.NotMeasured"),
            Verdict.TooShort => Loc.T("Frames.TooShort"),
            Verdict.Baseline => Loc.F("Frames.Baseline", N(session.AvgFps), N(session.Low1Fps),
                v.BaselineCount, GameStatsStore.BaselineNeeded),
            Verdict.Gain => Loc.F("Frames.Gain", N(session.AvgFps), N(session.Low1Fps),
                P(v.DeltaLow1Pct.GetValueOrDefault()), v.MarginPct.ToString("0.#", Loc.Culture)),
            Verdict.Worse => Loc.F("Frames.Worse", N(session.AvgFps), N(session.Low1Fps),
                P(v.DeltaLow1Pct.GetValueOrDefault())),
            _ => v.DeltaLow1Pct is null
                ? Loc.F("Frames.Measured", N(session.AvgFps), N(session.Low1Fps))
                : Loc.F("Frames.NoChange", N(session.AvgFps), N(session.Low1Fps), v.MarginPct.ToString("0.#", Loc.Culture)),
        };
        // Load is context, never a second lever; on the baseline it is the load that figure
        // was taken under.
        if (v.Outcome is Verdict.Baseline or Verdict.NoChange or Verdict.NotMeasured)
        {
            // A dash stands in when the session has no GPU load.
            string load = session?.GpuLoad is { } g ? g.ToString("0", Loc.Culture) : "—";
            string bottleneck = v.Limit switch
            {
                FrameLimit.Gpu => Loc.F("Frames.LimitGpu", load),
                FrameLimit.CpuOrGame => Loc.F("Frames.LimitCpu", load),
                FrameLimit.Connection => Loc.T("Frames.LimitNet"),
                _ => "",
            };
            if (bottleneck.Length > 0) verdict += " " + bottleneck;
        }
        // Says so when the levers had just been switched off.
        if (v.LeversJustTurnedOff)
            verdict += " " + Loc.T(v.Outcome == Verdict.Worse ? "Frames.OffWorse" : "Frames.OffNoGain");
        return verdict;
    }

    /// <summary>The session's whole picture: time, lag, loss, spikes.</summary>
    public static string SummaryText(GameSummary s)
    {
        // No median gives the short no-data line; a missing P95 shows as 0.
        return s.MedianMs is { } med
            ? Loc.F("Game.SummaryLine", Durations.Of(s.Duration), Math.Round(med),
                Math.Round(s.P95Ms ?? 0), s.LossPct, s.Outages, s.Spikes)
            : Loc.F("Game.SummaryNoData", Durations.Of(s.Duration));
    }

    public void Dispose()
    {
        _poll.Stop();
        _gpuCts?.Cancel();
        try { _frames?.Dispose(); } catch { }
        _frames = null;
        try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        CancelNet();
        StopUploadWatch();
        // In-flight lever work is joined first: a task finishing afterwards would
        // overwrite the revert result.
        try
        {
            // Bounded, so shutdown cannot hang on a slow transaction.
            Task.WhenAll(LeversTask, NetTask, LimitsTask, StopTask).Wait(TimeSpan.FromSeconds(10));
        }
        catch { }
        // A running session's limits go with the window.
        if (Active is not null)
        {
            try { _s.Limiter.RemoveSessionLimitsAsync().GetAwaiter().GetResult(); }
            catch { }
        }
        // Running on the pool means the revert's awaits do not need the context of the thread
        // blocked here.
        try { Task.Run(RevertLeversAsync).GetAwaiter().GetResult(); }
        catch { }
        // Gives back the priority saved by Discreet(true).
        if (InGame is not null) { InGame = null; Active = null; Discreet(false); }
        // Cleared only if Instance still points at this host.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}
