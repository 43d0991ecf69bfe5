using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tweaks;
using static PelbeVan.Core.Abstractions.RegHive;

namespace PelbeVan.Core.Games;

/// <summary>
/// Applies and holds the safe Game-Bias levers through the same journal/undo as every tweak,
/// and owns the explicit *Restore Windows defaults* path so the levers are reachable without
/// Game Mode.
///
/// <para>State lives in its own file (<c>game.levers.json</c>). An applied lever id is in this
/// file <em>and</em> in the tweak journal, and stays there until explicit revert.</para></summary>
public sealed class GameLevers
{
    public const string StateFileName = "game.levers.json";
    public const string CapturePath = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
    public const string CaptureName = "HistoricalCaptureEnabled";

    private readonly TweakService _tweaks;
    private readonly IRegistry? _registry;
    private readonly IShell? _shell;
    private readonly string _statePath;
    /// <summary>Apply/Revert of the shared state are mutually exclusive under one
    /// in-process lock, so a Revert enumerating Pending() always sees a consistent file.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public static readonly IReadOnlyList<string> Default =
        ["sys.powerplan", "sys.gamedvr", "sys.gamemode"];

    public GameLevers(TweakService tweaks, string dataDir,
        IRegistry? registry = null, IShell? shell = null)
    {
        _tweaks = tweaks;
        _registry = registry;
        _shell = shell;
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    /// <summary>Pending ids, validated against the live catalog.</summary>
    public IReadOnlyList<string> Pending()
    {
        try
        {
            // A missing file means nothing is pending. Any read or parse error below also yields
            // an empty list.
            if (!File.Exists(_statePath)) return [];
            var json = File.ReadAllText(_statePath);
            var raw = JsonSerializer.Deserialize<List<string>>(json) ?? [];
            var catalog = _tweaks.Catalog;
            // Ids no longer in the catalog are dropped here, and the next Save writes them out of
            // the file.
            return raw.Distinct()
                .Where(id => catalog.Any(t => t.Info.Id == id))
                .ToList();
        }
        catch { return []; }
    }

    private void Save(IReadOnlyCollection<string> ids)
    {
        // An empty set deletes the file instead of writing "[]". A failed delete is ignored, and
        // Pending reads whatever remains.
        if (ids.Count == 0)
        {
            try { File.Delete(_statePath); } catch { }
            return;
        }
        DurableFile.WriteAllText(_statePath, JsonSerializer.Serialize(ids));
    }

    /// <summary>Apply the subset not already pending or already journalled, silently. Returns
    /// the subset that actually changed. The lock is held across the awaits deliberately:
    /// it serialises the shared Pending() state against a concurrent Revert.</summary>
    public async Task<IReadOnlyList<string>> ApplyAsync(
        IEnumerable<string> ids, CancellationToken ct = default)
    {
        // If the token cancels while waiting, this throws before the try, so the semaphore is
        // never released for a slot it never took.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pending = Pending().ToList();
            // Ids already journalled were set by another path and are not taken over here.
            // Duplicate ids in the input are collapsed.
            var fresh = ids.Distinct()
                .Where(id => !pending.Contains(id) && !_tweaks.Journal.Contains(id))
                .ToList();
            if (fresh.Count == 0) return [];
            // Persist the new ids as owed before the apply starts, so a crash mid-apply still
            // leaves them pending for a later revert.
            Save(pending.Concat(fresh).ToList());
            try
            {
                await _tweaks.ApplyAsync(fresh, gameConsent: true, ct: ct).ConfigureAwait(false);
            }
            finally
            {
                // This runs even on throw or cancellation. It keeps only the ids the journal
                // actually holds, so a failed apply leaves no owed marker behind.
                var applied = fresh.Where(_tweaks.Journal.Contains).ToList();
                Save(pending.Concat(applied).ToList());
            }
            // The journal is read again here, so the result lists only ids that were really
            // journalled, not every id that was attempted.
            return fresh.Where(_tweaks.Journal.Contains).ToList();
        }
        finally { _lock.Release(); }
    }

    /// <summary>Drive the PC page's decided plan (<see cref="PcLevers"/>) onto the same lever
    /// tweaks through the same journal/undo/lock as Game Mode. <c>Applies == true</c>
    /// decisions are applied one by one; <c>false</c> decisions are dropped from the pending
    /// set, reverting the journalled value first. Returns one <see cref="LeverResult"/> per
    /// ruled lever, in plan order.</summary>
    public async Task<IReadOnlyList<LeverResult>> ApplyPlannedAsync(
        IEnumerable<PcLeverDecision> plan, CancellationToken ct = default)
    {
        var results = new List<LeverResult>();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var d in plan)
            {
                var tweakId = PcLevers.TweakOf(d.Id);
                if (tweakId is null) continue; // display_ratio: read-only, no tweak

                if (!d.Applies)
                {
                    // Not applied: drop it from pending once its journalled value is reverted;
                    // if the revert fails the id stays pending.
                    var pending = Pending().ToList();
                    if (pending.Contains(tweakId))
                    {
                        // A pending id with no journal entry has nothing to revert, so it is
                        // dropped at once.
                        var ok = !_tweaks.Journal.Contains(tweakId)
                                 || (await _tweaks.RevertAsync(tweakId, ct).ConfigureAwait(false)).Success;
                        if (ok) Save(pending.Where(p => p != tweakId).ToList());
                    }
                    results.Add(new LeverResult(d.Id, d.Status, d.Reason));
                    continue;
                }
                try { results.Add(await ApplyOneAsync(d.Id, tweakId, ct).ConfigureAwait(false)); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                { throw; }
                catch { results.Add(LeverResult.Fail(d.Id, Text.Of("Lever.Reason.WriteFailed"))); }
            }
            return results;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Core of the chosen-lever pass — caller holds <see cref="_lock"/>.
    /// Every expected outcome is a <see cref="LeverResult"/>.</summary>
    private async Task<LeverResult> ApplyOneAsync(string leverId, string tweakId,
                                                   CancellationToken ct)
    {
        var pending = Pending().ToList();
        if (pending.Contains(tweakId))
            return LeverResult.Ok(leverId);
        // Journalled but not pending means the value was applied outside this pending set, so it
        // is reported and not claimed.
        if (_tweaks.Journal.Contains(tweakId))
            return LeverResult.Already(leverId, Text.Of("Lever.Reason.SetOnPcPage"));
        // Capture already off in the registry: nothing to apply, nothing journalled.
        if (tweakId == "sys.gamedvr" && _registry is not null
            && !RegValue.DWord(1).SameAs(_registry.Get(CurrentUser, CapturePath, CaptureName)))
            return LeverResult.Already(leverId, Text.Of("Lever.Reason.CaptureOff"));

        // Persist the owed marker BEFORE the apply runs, then keep it only if the apply
        // committed, exactly like ApplyAsync above.
        Save(pending.Append(tweakId).ToList());
        OperationResult result;
        try
        {
            result = await _tweaks.ApplyAsync([tweakId], gameConsent: true, ct: ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, including a throw. The owed marker is rolled back unless the
            // journal now holds the id.
            if (!_tweaks.Journal.Contains(tweakId)) Save(pending);
        }

        if (_tweaks.Journal.Contains(tweakId))
            return LeverResult.Ok(leverId);
        var keys = result.Messages.Select(m => m.Key).ToList();
        // Success with no journal entry means the tweak changed nothing. Failure keys are checked
        // in this order, and the first match wins.
        if (result.Success)   // nothing to do, nothing journalled
            return keys.Contains("Tweak.NotSupported")
                ? LeverResult.Skip(leverId, Text.Of("Lever.Reason.OldWindows"))
                : LeverResult.Already(leverId, Text.Of("Lever.Reason.AlreadySet"));
        if (keys.Contains("Op.AdminRequiredRestart"))
            return LeverResult.Refuse(leverId, Text.Of("Lever.Reason.NeedsAdmin"));
        if (keys.Contains("Op.WindowsOnly"))
            return LeverResult.Skip(leverId, Text.Of("Lever.Reason.OldWindows"));
        if (keys.Contains("Tweak.Failed"))
            return LeverResult.Fail(leverId, result.Messages.First(m => m.Key == "Tweak.Failed"));
        return LeverResult.Refuse(leverId,
            result.Messages.FirstOrDefault() ?? Text.Of("Lever.Reason.WriteFailed"));
    }

    /// <summary>Revert every pending lever. Returns the combined outcome (the Restore-defaults
    /// UI surface). Tweaks that fail stay pending and are reported.</summary>
    public async Task<OperationResult> RevertAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pending = Pending();
            if (pending.Count == 0) return OperationResult.Ok(Text.Of("Restore.Nothing"));

            var left = new List<string>();
            var messages = new List<Text>();
            foreach (var id in pending)
            {
                // Pending ids with no journal entry are not added to left, so Save(left) drops
                // them from the file.
                if (!_tweaks.Journal.Contains(id)) continue;
                var r = await _tweaks.RevertAsync(id, ct).ConfigureAwait(false);
                // Power-plan fallback: if the exact pre-change plan can't be restored because it
                // no longer exists, activate the built-in Balanced plan instead.
                if (!r.Success && id == "sys.powerplan" && await PowerFallbackAsync(ct).ConfigureAwait(false))
                { messages.Add(Text.Of("Lever.Reason.PlanFallback")); continue; }
                messages.AddRange(r.Messages);
                if (!r.Success) left.Add(id);
            }
            // Only ids whose revert failed stay pending. If none failed, the file is deleted.
            Save(left);
            return new OperationResult(left.Count == 0, messages);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Baseline = the plan active when the power lever applied. If exact revert failed
    /// and that baseline no longer exists, activate Balanced, then delete only plans recorded
    /// as created by the app. Unknown/third-party plans are never touched.</summary>
    private async Task<bool> PowerFallbackAsync(CancellationToken ct)
    {
        // Without a shell or a journal entry, no fallback is possible and the revert failure
        // stands.
        if (_shell is null || _tweaks.Journal.Get("sys.powerplan") is not { } entry) return false;
        var origin = entry.Undo.Where(u => u.Kind == "powerplan")
            .Select(u => PowerPlanTweak.ExactGuid(u.Target)).OfType<string>().FirstOrDefault();
        if (origin is null) return false;
        var listed = await _shell.RunAsync("powercfg", "/list", ct).ConfigureAwait(false);
        // The fallback runs only when the baseline plan is gone. If the listing fails, or the plan
        // still exists (compared case-insensitively), the failure is left standing.
        if (!listed.Ok || PowerPlanTweak.ParseGuids(listed.Output).Contains(origin, StringComparer.OrdinalIgnoreCase)) return false;

        // This lock is taken while _lock is already held, so the order is always _lock, then
        // OperationLock.
        await _tweaks.Journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If activation fails, nothing is deleted and the journal entry is kept.
            if (!(await _shell.RunAsync("powercfg", "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e", ct).ConfigureAwait(false)).Ok) return false;
            // Built-in plans are excluded and GUIDs are de-duplicated, so no plan is deleted
            // twice. Delete results are not checked.
            foreach (var created in entry.Undo.Where(u => u.Kind == "powerplan-created")
                     .Select(u => PowerPlanTweak.ExactGuid(u.Extra)).OfType<string>()
                     .Where(g => !PowerPlanTweak.BuiltInPlans.Contains(g)).Distinct())
                await _shell.RunAsync("powercfg", $"/delete {created}", ct).ConfigureAwait(false);
            // Removing the entry marks the lever as reverted, so RevertAsync does not keep it
            // pending.
            _tweaks.Journal.Remove("sys.powerplan");
            return true;
        }
        finally { _tweaks.Journal.OperationLock.Release(); }
    }
}
