using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// <c>net.upload</c> — keep the uplink from flooding during a match (the game's own exe is always
/// exempt): a <b>per-exe outbound</b> cap (QoS <c>ThrottleRateAction</c>), plus a periodic re-pass.
/// <para>
/// <b>Crash safety is the point of this file.</b> A policy is throttle-only (never <c>-Action</c> /
/// <c>-Precedence</c>), so it can never drop all the machine's traffic. Every policy is persisted the
/// instant it's created (write → create → confirm): a crash between those steps leaves the name
/// tracked in the state file, so the next boot removes it. Restore removes all and
/// keeps the state file on failure, so the next boot removes all too — the app never leaves a
/// throttle behind.
/// </para>
/// </summary>
public sealed class UploadGuardLever : ISessionLever
{
    public const string LeverId = "net.upload";
    public const string StateFileName = "game.net.upload.json";
    /// <summary>Policy names start with this; <c>\</c> is not a valid name char, so <c>-like "prefix*"</c> is an exact scope.</summary>
    public const string PolicyPrefix = "pelbevan-auto-";
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    private readonly IShell _shell;
    private readonly ISystemFacts _facts;
    private readonly ChangeJournal _journal;
    private readonly AppLimiter _userLimits;
    private readonly string _statePath;
    private bool _armed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UploadState _state = UploadState.Empty;
    private UploadRules _rules = UploadRules.For(null);
    private HashSet<string> _protected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Exes that must never be throttled — the host wires game-library entries' exe paths here.</summary>
    public IReadOnlyCollection<string> ExtraProtected { get; set; } = Array.Empty<string>();
    public bool TrafficAvailable { get; set; } = true;

    public UploadGuardLever(IShell shell, ISystemFacts facts, ChangeJournal journal, string dataDir)
    {
        _shell = shell; _facts = facts; _journal = journal;
        _userLimits = new AppLimiter(shell, journal);
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    public string Id => LeverId;
    public LeverDomain Domain => LeverDomain.Connection;
    /// <summary>The plan's measured uplink. Null ⇒ no test ran ⇒ no throttle.</summary>
    public double? UplinkBps { get; set; }
    public bool Armed => _armed;
    public IReadOnlyDictionary<string, ulong> Limited => _state.Limited;
    /// <summary>
    /// True while the state file exists, i.e. while any policy may still be tracked for removal.
    /// </summary>
    public bool Pending => File.Exists(_statePath);

    public async Task<LeverResult> ApplyAsync(SessionContext ctx, CancellationToken ct = default)
    {
        try
        {
            if (!ctx.IsAdministrator) return LeverResult.Refuse(Id, Text.Of("Lever.net.NeedsAdmin"));
            if (!TrafficAvailable) return LeverResult.Skip(Id, Text.Of("Lever.net.upload.NoMeter"));
            if (UplinkBps is null) return LeverResult.Skip(Id, Text.Of("Lever.net.upload.NeedsTest"));

            // The route the cap lands on (the binding never changes mid-session, so one guid can't go stale within it).
            var adapters = _facts.GetAdapters().Where(a => a.IsDefaultRoute && UndoPolicy.IsBracedGuid(a.BracedId())).ToList();
            if (adapters.Count == 0) return LeverResult.Skip(Id, Text.Of("Lever.net.NoNetwork"));
            var check = await _shell.RunPowerShellAsync(PacerCheckScript(adapters.Select(a => a.BracedId())), ct).ConfigureAwait(false);
            var pacer = ParsePacer(check.Output);
            // A definite "off" on any route refuses, even if other routes went unanswered. Only
            // after that does an incomplete answer count as a failed check.
            var bare = adapters.FirstOrDefault(a => pacer.TryGetValue(a.BracedId(), out var has) && !has);
            if (bare is not null) return LeverResult.Refuse(Id, Text.Of("Lever.net.upload.NoPacer", bare.Name));
            // "?" is reported when the script exited cleanly but some route gave no parseable
            // answer.
            if (!check.Ok || adapters.Any(a => !pacer.ContainsKey(a.BracedId())))
                return LeverResult.Fail(Id, Text.Of("Lever.net.upload.CheckFailed", check.Ok ? "?" : check.ErrorSummary));

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _rules = UploadRules.For(UplinkBps);
                // The game exe is always added. Blank entries are dropped, and matching ignores
                // case.
                _protected = new HashSet<string>(ExtraProtected.Append(ctx.GameExe).Where(e => !string.IsNullOrWhiteSpace(e)),
                    StringComparer.OrdinalIgnoreCase);
                // Only the in-memory tally starts over; names already in the state file stay
                // tracked until Restore.
                _state = UploadState.Empty;
                _armed = true;
            }
            finally { _gate.Release(); }

            // Fallback rules report fixed default rates instead of the measured uplink.
            var msg = _rules.Fallback
                ? Text.Of("Lever.net.upload.WatchingDefault", LimitRate.Of((ulong)UploadRules.FallbackHeavyBps), LimitRate.Of(UploadRules.FallbackCapBps))
                : Text.Of("Lever.net.upload.Watching", LimitRate.Of((ulong)Math.Round(UplinkBps.Value)));
            return new LeverResult(Id, LeverStatus.Applied, msg);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return LeverResult.Fail(Id, e.ToText()); }
    }

    /// <summary>
    /// Re-pass: keep exactly one throttle per flooding exe while armed. Each policy is WRITTEN to the
    /// state file before `New-NetQosPolicy` runs, and confirmed in memory after — so a crash in between
    /// leaves the name on the list and the next boot's removal pass clears it.
    /// </summary>
    public async Task<UploadTickResult> TickAsync(TrafficSnapshot snapshot, CancellationToken ct = default)
    {
        // This is an unlocked fast exit. _armed is read again under the gate because Restore may
        // disarm while this call waits.
        if (!_armed || !snapshot.Running) return UploadTickResult.None;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_armed) return UploadTickResult.None;
            // Exes the user already limits go through the same exclusion predicate as protected
            // exes.
            var userLimited = _userLimits.Current().Select(l => l.ExeName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var (state, actions) = UploadDecider.Decide(_state, UploadInput.From(snapshot), _rules,
                e => _protected.Contains(e) || userLimited.Contains(e));
            // The decided state is adopted before any shell work; Confirm below settles which
            // actions took effect.
            _state = state;
            if (actions.Count == 0) return UploadTickResult.None;

            var specs = actions.Select(a => new QosPolicySpec(
                QosBatch.NameFor(PolicyPrefix, a.Exe), a.Exe, a.BitsPerSecond, null)).ToList();

            // Serialized with every journalled batch: Restore's removal pass could otherwise race this
            // create (it reads the state file then removes policies — a policy created in between is
            // untracked and absent from the removal list → orphan). An in-flight batch finishes first;
            // the state file and the policies then agree exactly.
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The file is re-read on every pass under the journal lock, so the save writes
                // back every name already tracked plus the new ones.
                var file = LoadState(out var unreadable) ?? new StateModel();
                // An unreadable file is left as it is, so Restore still removes by prefix; nothing
                // is created this pass.
                if (unreadable)
                {
                    var all = actions.Select(a => a.Exe).ToList();
                    _state = _state.Confirm([], all);
                    return new UploadTickResult([], all);
                }
                // Persist BEFORE creating: a crash mid-batch then leaves a tracked name, which the next
                // boot's removal pass clears — never an untracked orphan.
                foreach (var s in specs)
                {
                    // Names come from the prefix and the exe, so a retried exe maps to the same
                    // name. Dropping the old entry first keeps one record per name.
                    file.Policies.RemoveAll(p => p.Name == s.Name);
                    // Bps is recorded as 0 when a spec carries no rate.
                    file.Policies.Add(new PolicyEntry { Name = s.Name, Exe = s.Exe, Bps = s.ThrottleBps ?? 0 });
                }
                LeverStateFile.Save(_statePath, file);

                var res = await _shell.RunPowerShellAsync(QosBatch.CreateScript(specs), ct).ConfigureAwait(false);
                // Success is decided per policy name from the parsed output, not from the exit
                // code, so a partly failed batch confirms only the names that appeared. Failed
                // names stay in the state file, so Restore still tries to remove them.
                var created = QosBatch.ParseCreated(res);
                var ok = actions.Where(a => created.Contains(QosBatch.NameFor(PolicyPrefix, a.Exe))).ToList();
                var failed = actions.Where(a => !ok.Contains(a)).Select(a => a.Exe).ToList();
                _state = _state.Confirm(ok, failed);
                return new UploadTickResult(ok, failed);
            }
            finally { _journal.OperationLock.Release(); }
        }
        catch (OperationCanceledException) { throw; }
        catch { return UploadTickResult.None; }   // a throttle pass must never fail loud
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Remove every policy in the state file, then retire the file. Names whose removal can't be
    /// confirmed stay in the file for the next boot; a state file that can't be read (corrupt,
    /// unreadable) gets a prefix-scoped removal pass — same scope, so nothing the user made by hand is touched.
    /// <para>Holds the arm-guard AND the operation gate, so it can't interleave with a Tick that's
    /// mid-write/mid-create. Only valid policy names are passed to the removal script; an invalid record is dropped.</para>
    /// </summary>
    public async Task<LeverResult> RestoreAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Disarm before anything else, so a Tick already waiting on the gate returns at its
            // re-check instead of creating a policy after the removal pass.
            _armed = false;
            _state = UploadState.Empty;
            // No state file means nothing is tracked, so there is nothing to remove.
            if (!Pending) return LeverResult.Gone(Id);

            var file = LoadState(out var unreadable);
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // With no trustworthy list, removal goes by prefix. The file is deleted only after
                // that pass succeeds; otherwise it stays and the next boot repeats the pass.
                if (unreadable || file is null)
                {
                    var prefixRes = await _shell.RunPowerShellAsync(QosBatch.RemoveByPrefixScript(PolicyPrefix), ct).ConfigureAwait(false);
                    if (!prefixRes.Ok) return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", prefixRes.ErrorSummary));
                    LeverStateFile.Delete(_statePath);
                    return LeverResult.Gone(Id);
                }
                // Each name appears once in the removal script.
                var names = file.Policies.Select(p => p.Name).Where(QosBatch.IsValidName).Distinct().ToList();   // strictly-validated names only
                if (names.Count > 0)
                {
                    var res = await _shell.RunPowerShellAsync(QosBatch.RemoveScript(names), ct).ConfigureAwait(false);
                    var outcome = QosBatch.ParseRemoved(res, names);
                    // Forget only what's verifiably gone.
                    file.Policies.RemoveAll(p => outcome.Removed.Contains(p.Name));
                    file.Policies.RemoveAll(p => !QosBatch.IsValidName(p.Name));   // never track a name it can't remove
                    // Whatever is left is saved back, so the next boot retries only those names.
                    if (file.Policies.Count > 0)
                    {
                        LeverStateFile.Save(_statePath, file);
                        return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", outcome.Error));
                    }
                }
                // A state file that can't be deleted is reported as a failure; Pending stays true
                // while it exists.
                return LeverStateFile.Delete(_statePath) ? LeverResult.Gone(Id) : LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", "state file"));
            }
            finally { _journal.OperationLock.Release(); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", e.ToText())); }
        finally { _gate.Release(); }
    }

    private StateModel? LoadState(out bool unreadable) => LeverStateFile.Load<StateModel>(_statePath, out unreadable);

    /// <summary>
    /// The pacing probe: one guid-targeted read per default route. State is two words — <c>on</c> or <c>off</c>
    /// — so an answer containing ANY other token (help text, an error, whatever the locale) reads as
    /// "not answered", never as a finding.
    /// </summary>
    public static string PacerCheckScript(IEnumerable<string> bracedGuids)
    {
        // Only braced guids reach the script, each once and quoted through Ps.Q.
        var guids = string.Join(",", bracedGuids.Where(UndoPolicy.IsBracedGuid).Distinct(StringComparer.OrdinalIgnoreCase).Select(Ps.Q));
        // A guid with no matching adapter reports "off", so a vanished route refuses rather than
        // passing.
        return "foreach ($g in @(" + guids + ")) { $a = Get-NetAdapter -IncludeHidden | Where-Object { $_.InterfaceGuid -eq $g } | Select-Object -First 1; "
            + "if (-not $a) { 'pelbevan-pacer ' + $g + ' off'; continue }; $b = Get-NetAdapterBinding -Name $a.Name -IncludeHidden -ComponentID ms_pacer -ErrorAction SilentlyContinue | Select-Object -First 1; "
            + "if ($b -and $b.Enabled) { 'pelbevan-pacer ' + $g + ' on' } else { 'pelbevan-pacer ' + $g + ' off' } }";
    }

    public static IReadOnlyDictionary<string, bool> ParsePacer(string output)
    {
        var res = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // CR is removed so CRLF output splits into clean lines.
        foreach (var raw in (output ?? "").Replace("\r", "").Split('\n'))
        {
            var t = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line counts only with exactly three tokens: the marker, a braced guid, and on or
            // off. Any other line is ignored, so that guid stays unanswered. A repeated guid keeps
            // its last answer.
            if (t.Length == 3 && t[0] == "pelbevan-pacer" && UndoPolicy.IsBracedGuid(t[1]) && t[2] is "on" or "off") res[t[1]] = t[2] == "on";
        }
        return res;
    }

    public sealed class StateModel { public List<PolicyEntry> Policies { get; set; } = new(); }
    public sealed class PolicyEntry { public string Name { get; set; } = ""; public string Exe { get; set; } = ""; public ulong Bps { get; set; } }
}
