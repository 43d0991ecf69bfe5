using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Services;

/// <summary>Orchestrates the optimization process: creates a restore point, applies
/// consent-required tweaks and writes a journal; can roll them back.</summary>
public sealed class TweakService
{
    private readonly IRegistry _registry;
    private readonly IShell _shell;
    private readonly ISystemFacts _facts;
    private readonly UndoEngine _undo;

    /// <summary>Windows returns this code when it skips a restore point because one was
    /// already created within the last 24 hours. That is a throttle, not a failure: nothing
    /// was damaged, and the latest restore point is already a recent known-good state.</summary>
    public const int RestorePointSkippedExitCode = 3;

    public TweakService(IRegistry registry, IShell shell, ISystemFacts facts, ChangeJournal journal,
        IEnumerable<Tweak>? catalog = null)
    {
        _registry = registry;
        _shell = shell;
        _facts = facts;
        Journal = journal;
        _undo = new UndoEngine(registry, shell);
        // The one catalog, shown and undone.
        Catalog = (catalog ?? TweakCatalog.Create()).ToList();
    }

    /// <summary>The tweaks this service shows and undoes: the built-in list by default, or
    /// whatever is passed in. Swapping it changes the whole modification surface at once.</summary>
    public IReadOnlyList<Tweak> Catalog { get; }

    public ChangeJournal Journal { get; }

    /// <summary>
    /// Has the user consented to <b>system-wide</b> changes? Without it tweaks in the
    /// system category are refused, while the other tweaks still apply.
    /// </summary>
    public bool SystemConsent { get; set; }

    /// <summary>
    /// The licensing gate: when it reports a block reason, applying and turning off
    /// tweaks are refused with that reason.
    /// </summary>
    public IOptimizationGate? Gate { get; set; }

    /// <summary>Provider of the host context; when non-null, the status carries
    /// <see cref="TweakStatus.Advice"/>. Without it — nothing.</summary>
    public Func<PcNetContext>? Context { get; set; }

    /// <summary>
    /// Status probes share this context. It names no tweak, because no single tweak owns the pass.
    /// </summary>
    private TweakContext NewContext(CancellationToken ct) =>
        new(_registry, _shell, _facts, Journal, ct, "", "");

    // One context per tweak: each invocation carries the id and title of its own tweak, not
    // an ambient notion of "the tweak we're applying" — the UI may run several in one pass.
    // The restart set is shared across the pass: a tweak dirties adapters and the executor
    // drains the set once, after the loop.
    private TweakContext NewContext(Tweak t, CancellationToken ct, HashSet<string> restarts) =>
        new(_registry, _shell, _facts, Journal, ct, t.Info.Id, t.Info.TitleText.ToString(CultureInfo.InvariantCulture))
        {
            AdaptersToRestart = restarts,
        };

    /// <summary>The current state of each tweak in the catalog.</summary>
    public async Task<IReadOnlyList<TweakStatus>> GetStatusAsync(
        CancellationToken ct = default, Func<TweakInfo, bool>? filter = null)
    {
        var ctx = NewContext(ct);
        PcNetContext? pc;
        // A throwing context provider must not cost the status list. A null context only means no
        // row gets advice.
        try { pc = Context?.Invoke(); }
        catch { pc = null; }
        var list = new List<TweakStatus>();
        foreach (var t in Catalog)
        {
            if (filter is not null && !filter(t.Info))
            {
                continue;
            }

            // A probe that throws would leave the whole tweaks screen empty: every other
            // driver catches its probes, and so will the catalog.
            bool supported;
            // Only a cancellation of ct escapes. Any other exception, including a cancellation
            // from some other token, marks the row unsupported.
            try { supported = await t.IsSupportedAsync(ctx).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { supported = false; }
            bool applied = false;
            TweakAdvice? advice = null;
            if (supported)
            {
                // A failing applied-probe shows the row as not applied instead of dropping it.
                try { applied = await t.IsAppliedAsync(ctx).ConfigureAwait(false); }
                catch { applied = false; }
                if (pc is not null)
                {
                    try { advice = t.Advise(pc, ctx); }
                    catch { advice = null; } // a glyph is decoration, not the status row
                }
            }
            // The journal flag is read even for unsupported rows, so an entry recorded earlier
            // stays visible after its probe starts failing.
            list.Add(new TweakStatus(t.Info, supported, applied, Journal.Contains(t.Info.Id), advice, t.CanTurnOff));
        }
        return list;
    }

    /// <summary>
    /// Applies one, several or all tweaks. <paramref name="ids"/>: the identifiers of the
    /// tweaks to apply (duplicates are collapsed); an unknown identifier is a refusal for the
    /// whole request. System tweaks require <see cref="SystemConsent"/>.
    /// </summary>
    public async Task<OperationResult> ApplyAsync(IEnumerable<string> ids,
        IProgress<Text>? progress = null, CancellationToken ct = default,
        bool gameConsent = false, bool recapConsent = false)
    {
        // These refusals come before the ids are looked up and before the lock is taken. On a
        // wrong host, without admin rights or behind the gate, nothing is written and even an
        // unknown id gets that reason instead.
        if (!_facts.IsWindows)
        {
            return OperationResult.Fail(Text.Of("Op.WindowsOnly"));
        }
        if (!_facts.IsAdministrator)
        {
            return OperationResult.Fail(Text.Of("Op.AdminRequiredRestart"));
        }

        // A null gate means no licence check at all.
        if (Gate?.BlockReason is { } paywall)
        {
            return OperationResult.Fail(paywall);
        }

        // Distinct keeps the first occurrence in request order. ["a","b","a"] becomes ["a","b"],
        // and the tweaks run in that order, not catalog order.
        var wanted = ids.Distinct().ToList();
        var tweaks = new List<Tweak>();
        foreach (var id in wanted)
        {
            // The id match is ordinal and case-sensitive. The whole list is resolved before
            // anything runs, so one unknown id refuses the entire request.
            var t = Catalog.FirstOrDefault(c => c.Info.Id == id);
            if (t is null)
            {
                return OperationResult.Fail(Text.Of("Op.UnknownTweak", id));
            }
            tweaks.Add(t);
        }

        // System tweaks require consent, unless the request comes from game or recap optimization —
        // then the dedicated consents are enough.
        if (!SystemConsent && !gameConsent && !recapConsent &&
            tweaks.Any(t => t.Info.Category == TweakCategory.System))
        {
            return OperationResult.Fail(Text.Of("Op.SystemConsentRequired"));
        }

        // The wait sits outside the try, so a cancelled wait throws without releasing a lock it
        // never took.
        await Journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var messages = new List<Text>();
            bool reboot = false;
            bool allOk = true;
            // Adapters that may need a restart, shared across the pass (lock-held mutation).
            var restarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The inner try keeps the adapter restarts inside the outer one, so they still run
            // while the journal lock is held.
            try
            {
            foreach (var t in tweaks)
            {
                // Cancellation is checked only between tweaks. Tweaks finished earlier in the pass
                // stay applied.
                ct.ThrowIfCancellationRequested();
                var ctx = NewContext(t, ct, restarts);
                try
                {
                    // A journaled "off" marks a tweak that was consciously turned off: applying
                    // it again means enabling it, which is exactly what undoing does.
                    var offId = Tweak.OffJournalId(t.Info.Id);
                    // Re-enabling skips the support and applied probes. The marker is removed only
                    // on a clean undo, so a failed undo leaves it in place for another attempt.
                    if (Journal.Get(offId) is { } turnedOff)
                    {
                        progress?.Report(Text.Of("Tweak.Applying", t.Info.TitleText));
                        var issues = await _undo.UndoAsync(turnedOff, ct).ConfigureAwait(false);
                        if (issues.Count == 0)
                        {
                            Journal.Remove(offId);
                            messages.Add(Text.Of("Tweak.Applied", t.Info.TitleText));
                            reboot |= t.Info.NeedsReboot;
                        }
                        else
                        {
                            allOk = false;
                            messages.AddRange(issues);
                        }
                        continue;
                    }

                    if (!await t.IsSupportedAsync(ctx).ConfigureAwait(false))
                    {
                        // An unsupported tweak is reported but does not clear allOk.
                        messages.Add(Text.Of("Tweak.NotSupported", t.Info.TitleText));
                        continue;
                    }

                    // An already-active tweak counts as success and adds no reboot recommendation.
                    if (await t.IsAppliedAsync(ctx).ConfigureAwait(false))
                    {
                        messages.Add(Text.Of("Tweak.AlreadyActive", t.Info.TitleText));
                        continue;
                    }

                    progress?.Report(Text.Of("Tweak.Applying", t.Info.TitleText));
                    await t.ApplyAsync(ctx).ConfigureAwait(false);
                    messages.Add(Text.Of("Tweak.Applied", t.Info.TitleText));
                    reboot |= t.Info.NeedsReboot;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancellation is a user decision, not a failed tweak: propagate it
                    // (the restart in finally still runs) so the caller sees the request end,
                    // instead of burying it in the message list while the app keeps working.
                    throw;
                }
                catch (Exception ex) // one tweak must not overturn the rest
                {
                    allOk = false;
                    messages.Add(Text.Of("Tweak.Failed", t.Info.TitleText, ex.ToText()));
                }
            }
            }
            finally
            {
                // One op can dirty many adapters without any of them fully restarting;
                // drain the set once, even on cancellation.
                foreach (var adapter in restarts)
                {
                    // Helpers run un-cancelled: this cleanup IS the cancellation's compensation.
                    ShellResult r = await _shell.RunPowerShellAsync(NicReader.RestartScript(adapter), CancellationToken.None).ConfigureAwait(false);
                    if (!r.Ok)
                    {
                        // Say it: changed settings were requested but the device stayed down —
                        // never a silent "applied successfully with a broken adapter".
                        allOk = false;
                        messages.Add(Text.Of("Nic.RestartFailed", r.ErrorSummary));
                    }
                }
            }
            // The reboot flag is set if any tweak that needs one went through. It stays set even
            // when another tweak in the same pass failed.
            return new OperationResult(allOk, messages, reboot);
        }
        finally
        {
            Journal.OperationLock.Release();
        }
    }

    /// <summary>
    /// Deliberately turns a tweak OFF. Not a "revert": the change is journaled under a
    /// separate "off" marker, so the user can re-enable the tweak any time — by applying
    /// it again, which undoes the "off" record. The tweak must report
    /// <see cref="Tweak.CanTurnOff"/>.
    /// </summary>
    public async Task<OperationResult> TurnOffAsync(string id, CancellationToken ct = default,
        bool recapConsent = false)
    {
        if (!_facts.IsWindows)
        {
            return OperationResult.Fail(Text.Of("Op.WindowsOnly"));
        }
        if (!_facts.IsAdministrator)
        {
            return OperationResult.Fail(Text.Of("Op.AdminRequiredRestart"));
        }

        if (Gate?.BlockReason is { } paywall)
        {
            return OperationResult.Fail(paywall);
        }

        var t = Catalog.FirstOrDefault(c => c.Info.Id == id);
        // A tweak that cannot be turned off gets the same refusal as an unknown id.
        if (t is null || !t.CanTurnOff)
        {
            return OperationResult.Fail(Text.Of("Op.UnknownTweak", id));
        }
        // Only the recap consent stands in for system consent here; there is no game consent on
        // this path.
        if (!SystemConsent && !recapConsent && t.Info.Category == TweakCategory.System)
        {
            return OperationResult.Fail(Text.Of("Op.SystemConsentRequired"));
        }

        await Journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var restarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The context carries the off-marker id, not the tweak id. ApplyAsync looks up that
            // same id when the user re-enables the tweak.
            var ctx = new TweakContext(_registry, _shell, _facts, Journal, ct,
                Tweak.OffJournalId(id), t.Info.TitleText.ToString(CultureInfo.InvariantCulture))
            {
                AdaptersToRestart = restarts,
            };
            var failed = new List<Text>();
            OperationResult result;
            try
            {
                if (!await t.IsSupportedAsync(ctx).ConfigureAwait(false))
                {
                    result = OperationResult.Fail(Text.Of("Tweak.NotSupported", t.Info.TitleText));
                }
                else if (!await t.IsAppliedAsync(ctx).ConfigureAwait(false))
                {
                    // Nothing in effect: turning it off is the state it already has.
                    result = OperationResult.Ok(Text.Of("Tweak.TurnedOff", t.Info.TitleText));
                }
                else
                {
                    await t.TurnOffAsync(ctx).ConfigureAwait(false);
                    // A reboot is recommended only when something was actually turned off.
                    result = new OperationResult(true, [Text.Of("Tweak.TurnedOff", t.Info.TitleText)], t.Info.NeedsReboot);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The same contract as ApplyAsync: a cancellation is a user decision, not a
                // result to bury in a message list.
                throw;
            }
            catch (Exception ex)
            {
                result = OperationResult.Fail(Text.Of("Tweak.Failed", t.Info.TitleText, ex.ToText()));
            }
            finally
            {
                foreach (var adapter in restarts)
                {
                    // Restart failures are collected apart from the result and appended
                    // afterwards, so the tweak's own message is kept.
                    ShellResult r = await _shell.RunPowerShellAsync(NicReader.RestartScript(adapter), CancellationToken.None).ConfigureAwait(false);
                    if (!r.Ok)
                    {
                        failed.Add(Text.Of("Nic.RestartFailed", r.ErrorSummary));
                    }
                }
            }
            // An adapter left down turns the outcome into a failure, with the reasons appended.
            return failed.Count == 0
                ? result
                : new OperationResult(false, result.Messages.Concat(failed).ToList(), result.RebootRecommended);
        }
        finally
        {
            Journal.OperationLock.Release();
        }
    }

    /// <summary>Reverts the journaled change of one tweak (requires administrator rights).</summary>
    public async Task<OperationResult> RevertAsync(string tweakId, CancellationToken ct = default)
    {
        // Undo is not behind the licence gate or any consent. Only admin rights are required, so
        // changes can be reverted whatever the licence state.
        if (!_facts.IsAdministrator)
        {
            return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        }

        await Journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entry = Journal.Get(tweakId);
            if (entry is null)
            {
                return OperationResult.Fail(Text.Of("Tweak.NothingToUndo"));
            }
            var issues = await _undo.UndoAsync(entry, ct).ConfigureAwait(false);
            if (issues.Count == 0)
            {
                // The entry is dropped only on a clean undo. With any issue it stays journaled, so
                // the revert can be retried.
                Journal.Remove(tweakId);
                return OperationResult.Ok(Text.Of("Tweak.Reverted",
                    JournalTitles.Of(entry)));
            }
            // A revert never recommends a reboot.
            return new OperationResult(false, issues, false);
        }
        finally
        {
            Journal.OperationLock.Release();
        }
    }

    /// <summary>
    /// "Restore original" — reverts every journaled tweak in reverse order (the
    /// most recent first).
    /// </summary>
    public async Task<OperationResult> RevertAllAsync(
        IProgress<Text>? progress = null, CancellationToken ct = default)
    {
        if (!_facts.IsAdministrator)
        {
            return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        }

        await Journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var messages = new List<Text>();
            bool allOk = true;
            // Newest first: undoing in reverse application order keeps dependencies sane.
            var entries = Journal.Entries.OrderByDescending(e => e.AppliedUtc).ToList();
            // The loop walks a copied list, so Journal.Remove below cannot disturb the
            // enumeration. A failed entry stays in the journal and the loop goes on to the next
            // one.
            foreach (var entry in entries)
            {
                progress?.Report(Text.Of("Restore.Progress", JournalTitles.Of(entry)));
                var issues = await _undo.UndoAsync(entry, ct).ConfigureAwait(false);
                if (issues.Count == 0)
                {
                    Journal.Remove(entry.TweakId);
                    messages.Add(Text.Of("Restore.Done", JournalTitles.Of(entry)));
                }
                else
                {
                    allOk = false;
                    messages.AddRange(issues);
                }
            }
            // An empty journal yields a single "nothing" message and a successful result.
            if (messages.Count == 0)
            {
                messages.Add(Text.Of("Restore.Nothing"));
            }
            return new OperationResult(allOk, messages, false);
        }
        finally
        {
            Journal.OperationLock.Release();
        }
    }

    /// <summary>Creates a Windows restore point before optimization (a fail-safe).</summary>
    public async Task<OperationResult> CreateRestorePointAsync(CancellationToken ct = default)
    {
        // This runs without the journal lock and passes ct to the shell, unlike the cleanup
        // restarts.
        if (!_facts.IsAdministrator)
        {
            return OperationResult.Fail(Text.Of("Op.AdminRequired"));
        }
        // Checkpoint-Computer exits with 0 even when it skips creation because one was
        // already made within the last 24 hours; Windows announces the skip only through
        // the warning stream. Route that warning into a sentinel exit code (3):
        //
        //   • Skipped — a fresh restore point already exists; nothing was damaged, and the
        //     latest restore point is a recent known-good state.
        //   • Failed  — genuinely unknown state (System Restore disabled, no volumes, or
        //     another real cmdlet diagnostic). exit 0 means a restore point was created.
        //
        // Const interpolation (not raw 3 in the script text) so the constant that named
        // the semantic is the same number the script acts on.
        var script =
            "Checkpoint-Computer -Description 'PelbeVan - before optimization' " +
            "-RestorePointType MODIFY_SETTINGS -WarningVariable w -WarningAction SilentlyContinue; " +
            "if ($w) { exit " + RestorePointSkippedExitCode.ToString() + " }";
        ShellResult result = await _shell.RunPowerShellAsync(script, ct).ConfigureAwait(false);
        if (result.Ok)
        {
            return OperationResult.Ok(Text.Of("RestorePoint.Created"));
        }
        // A skip is not a failure: the change may go on, and the message tells it apart.
        return result.ExitCode == RestorePointSkippedExitCode
            ? OperationResult.Ok(Text.Of("RestorePoint.Skipped"))
            : OperationResult.Fail(Text.Of("RestorePoint.Failed"));
    }
}
