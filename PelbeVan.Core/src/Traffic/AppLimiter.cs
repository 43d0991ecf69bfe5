using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Tweaks;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// Limits how fast a specific program (or all programs) may upload, through Windows QoS policies.
/// Every policy PelbeVan owns is named with the <see cref="PolicyPrefix"/>, so cleanup and
/// journal purge can never touch a policy belonging to someone else.
/// Windows limits upload only; downloads are throttled at the sender.
/// </summary>
public sealed class AppLimiter
{
    public const string JournalPrefix = "qos.";
    public const string PolicyPrefix = "pelbevan-";

    /// <summary>256 kbps floor — below that apps simply cannot function.</summary>
    public const ulong MinBitsPerSecond = 256_000;

    /// <summary>10 Gbps ceiling.</summary>
    public const ulong MaxBitsPerSecond = 10_000_000_000;

    private static readonly Regex ExePattern = new(@"^[A-Za-z0-9][A-Za-z0-9 _.()+\-]{0,99}\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>policy name == "pelbevan-" + 12 lower-hex chars. Enforced at every boundary.</summary>
    private static readonly Regex PolicyPattern = new(@"^pelbevan-[0-9a-f]{12}$", RegexOptions.Compiled);

    private readonly IShell _shell;
    private readonly ChangeJournal _journal;

    public AppLimiter(IShell shell, ChangeJournal journal) { _shell = shell; _journal = journal; }

    /// <summary>
    /// The pattern allows 1 + up to 99 + ".exe", so at most 104 chars. It allows no path separators
    /// or quotes, and ".." is refused on top of the pattern.
    /// </summary>
    public static bool IsValidExe(string? exe) => exe is not null && ExePattern.IsMatch(exe) && !exe.Contains("..");
    public static bool IsValidPolicyName(string? name) => name is not null && PolicyPattern.IsMatch(name);

    /// <summary>Deterministic policy name for an exe, so applying the same app twice is idempotent.</summary>
    public static string PolicyNameFor(string exe)
    {
        // Trim and lower-case before hashing, so "Foo.EXE" and "foo.exe" map to the same policy
        // and the same journal entry.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exe.Trim().ToLowerInvariant())));
        // ToHexString returns upper-case; lowering it is required for PolicyPattern to match.
        // Twelve of the 64 hex chars give a 21-char name such as "pelbevan-" plus 12 hex.
        return PolicyPrefix + hash[..12].ToLowerInvariant();
    }

    // ---- journal payload ----
    private sealed record Payload(string Exe, ulong Bps, bool Session = false);

    public static string Encode(AppLimit l) => JsonSerializer.Serialize(new Payload(l.ExeName, l.BitsPerSecond, l.Session));

    /// <summary>Null when the journal entry is not a well-formed PelbeVan limit.</summary>
    public static AppLimit? Decode(UndoRecord r)
    {
        // Only "qos" entries whose target has the PelbeVan name shape are considered; anything
        // else is not a limit.
        if (r.Kind != "qos" || !IsValidPolicyName(r.Target)) return null;
        try
        {
            var p = JsonSerializer.Deserialize<Payload>(r.Extra ?? "");
            // The target must equal the hash of the stored exe, so an entry whose exe and policy
            // name disagree is dropped rather than trusted.
            return p is not null && IsValidExe(p.Exe) && p.Bps >= MinBitsPerSecond && p.Bps <= MaxBitsPerSecond
                && PolicyNameFor(p.Exe) == r.Target
                ? new AppLimit(r.Target, p.Exe, p.Bps, p.Session)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Removing first makes re-applying the same limit idempotent. Errors from that removal are
    /// ignored, but a creation failure stops the script and reports it.
    /// </summary>
    public static string CreateScript(AppLimit l) =>
        $"Remove-NetQosPolicy -Name {Ps.Q(l.PolicyName)} -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue; " +
        $"New-NetQosPolicy -Name {Ps.Q(l.PolicyName)} -AppPathNameMatchCondition {Ps.Q(l.ExeName)} " +
        $"-ThrottleRateActionBitsPerSecond {l.BitsPerSecond} -PolicyStore ActiveStore -ErrorAction Stop | Out-Null";

    public static string RemoveScript(string policyName) => QosBatch.RemoveScript(new[] { policyName });

    /// <summary>
    /// Removes every QoS policy PelbeVan owns, regardless of journal state.
    /// After uninstall there is no journal, but the policies can survive a reboot
    /// and would keep shaping traffic forever — so this sweeps by the PelbeVan name prefix.
    /// </summary>
    public const string RemoveAllScript =
        "Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object { $_.Name -like 'pelbevan-*' } | ForEach-Object { " +
        "try { Remove-NetQosPolicy -Name $_.Name -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop } catch { } }; " +
        // verify — a still-present policy is a tweak that must not silently stay half-removed
        "if (@(Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object { $_.Name -like 'pelbevan-*' }).Count -gt 0) { throw 'PelbeVan: QoS policies still present' }";

    /// <summary>All upload limits currently applied by PelbeVan.</summary>
    public IReadOnlyList<AppLimit> Current() => _journal.Entries.Where(e => e.TweakId.StartsWith(JournalPrefix, StringComparison.Ordinal))
        .Select(e => e.Undo.Select(Decode).FirstOrDefault(x => x is not null)).OfType<AppLimit>().ToList();

    /// <summary>Sets (or replaces) the upload cap for <paramref name="exe"/>.</summary>
    public async Task<OperationResult> SetAsync(string exe, ulong bitsPerSecond, CancellationToken ct = default)
        => await SetCoreAsync(exe, bitsPerSecond, session: false, ct).ConfigureAwait(false);

    /// <summary>
    /// Sets a cap that is marked as a session limit.
    /// A session limit never replaces an existing permanent one — the permanent
    /// limit wins silently, because a later session must not weaken it.
    /// </summary>
    public Task<OperationResult> SetSessionAsync(string exe, ulong bitsPerSecond, CancellationToken ct = default)
        => SetCoreAsync(exe, bitsPerSecond, session: true, ct);

    public Task<OperationResult> SetSessionAsync(string exe, ulong bitsPerSecond,
        IReadOnlyCollection<string> alsoProtected, CancellationToken ct = default)
        => SetCoreAsync(exe, bitsPerSecond, session: true, ct, alsoProtected);

    /// <summary>
    /// Shared by the permanent and session setters; validation runs before the lock is taken.
    /// </summary>
    private async Task<OperationResult> SetCoreAsync(string exe, ulong bitsPerSecond, bool session, CancellationToken ct,
        IReadOnlyCollection<string>? alsoProtected = null)
    {
        // Null becomes empty and then fails validation; surrounding spaces never reach the policy.
        exe = (exe ?? "").Trim();
        if (!IsValidExe(exe)) return OperationResult.Fail(Text.Of("Limit.InvalidApp", exe));
        if (bitsPerSecond is < MinBitsPerSecond or > MaxBitsPerSecond) return OperationResult.Fail(Text.Of("Limit.InvalidRate"));
        if (NetProtection.IsProtected(exe, alsoProtected)) return OperationResult.Fail(Text.Of("Limit.Protected", exe));

        var limit = new AppLimit(PolicyNameFor(exe), exe, bitsPerSecond, session);
        // The permanent-wins rule reports success, so callers cannot tell a kept permanent cap
        // from a newly applied one except by the message.
        if (session && Current().Any(l => l.PolicyName == limit.PolicyName && !l.Session))
            return OperationResult.Ok(Text.Of("Limit.KeptPermanent", exe));  // the permanent rule wins, silently

        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Captured before Replace, so a failed create removes only an entry this call
            // introduced.
            var existed = _journal.Contains(limit.JournalId);
            // The journal is written before PowerShell runs, so a policy that gets created is
            // always recorded.
            _journal.Replace(limit.JournalId, "Upload limit",
                new UndoRecord { Kind = "qos", Target = limit.PolicyName, Existed = false, Extra = Encode(limit) }, exe);

            var r = await _shell.RunPowerShellAsync(CreateScript(limit), ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                // An entry that existed before is left in place even when creation fails.
                if (!existed) _journal.Remove(limit.JournalId);
                return OperationResult.Fail(Text.Of("Limit.Failed", r.ErrorSummary));
            }
            return OperationResult.Ok(Text.Of("Limit.Applied", exe, LimitRate.Of(bitsPerSecond)));
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Removes the upload cap for a single app.</summary>
    public async Task<OperationResult> RemoveAsync(string exe, CancellationToken ct = default)
    {
        // No validation here: any input hashes to a well-formed name, and removing a missing
        // policy is left to QosBatch.
        var name = PolicyNameFor(exe ?? "");
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var r = await _shell.RunPowerShellAsync(RemoveScript(name), ct).ConfigureAwait(false);
            if (!r.Ok) return OperationResult.Fail(Text.Of("Limit.RemoveFailed", r.ErrorSummary));
            // The journal is forgotten only after the policy removal succeeds.
            _journal.Remove(JournalPrefix + name);
            return OperationResult.Ok(Text.Of("Limit.Removed", exe));
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Removes every app limit PelbeVan has applied.</summary>
    public async Task<OperationResult> RemoveAllAsync(CancellationToken ct = default)
    {
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Remove BEFORE forgetting — a failed removal must stay visible in status,
            // otherwise the limit survives with no way to undo it.
            var r = await _shell.RunPowerShellAsync(RemoveAllScript, ct).ConfigureAwait(false);
            if (!r.Ok) return OperationResult.Fail(Text.Of("Limit.RemoveFailed", r.ErrorSummary));
            // ToList snapshots the matching entries so Remove does not alter the sequence being
            // walked.
            foreach (var e in _journal.Entries.Where(e => e.TweakId.StartsWith(JournalPrefix, StringComparison.Ordinal)).ToList())
                _journal.Remove(e.TweakId);
            return OperationResult.Ok(Text.Of("Limit.AllRemoved"));
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>
    /// Removes every session limit in one batch. A journal entry is dropped only once
    /// its policy is confirmed gone — removing the entry without removing the policy
    /// would strand a cap the user sees nowhere.
    /// </summary>
    public async Task<int> RemoveSessionLimitsAsync(CancellationToken ct = default)
    {
        // Read before taking the lock; only limits marked Session are touched.
        var session = Current().Where(l => l.Session).ToList();
        if (session.Count == 0) return 0;
        int removed = 0;
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var names = session.Select(l => l.PolicyName).ToList();
            var r = await _shell.RunPowerShellAsync(QosBatch.RemoveScript(names), ct).ConfigureAwait(false);
            // Only names the batch confirms as removed lose their journal entry; the rest stay
            // listed.
            var outcome = QosBatch.ParseRemoved(r, names);
            foreach (var l in session.Where(l => outcome.Removed.Contains(l.PolicyName)))
            {
                _journal.Remove(l.JournalId);
                removed++;
            }
        }
        finally { _journal.OperationLock.Release(); }
        return removed;
    }

    /// <summary>
    /// Applies many session limits in one PowerShell round-trip.
    /// Per-item validation and the permanent-wins rule match SetSessionAsync; only the
    /// creation is batched.
    /// </summary>
    public async Task<OperationResult> SetSessionManyAsync(IEnumerable<(string Exe, ulong Bps)> items,
        IReadOnlyCollection<string>? alsoProtected = null, CancellationToken ct = default)
    {
        var messages = new List<Text>();
        var ok = true;
        var todo = new List<AppLimit>();
        // The journal is read once, so the permanent-wins check uses the state from before this
        // batch.
        var saved = Current();
        foreach (var (exeRaw, bits) in items)
        {
            var exe = (exeRaw ?? "").Trim();
            if (!IsValidExe(exe)) { messages.Add(Text.Of("Limit.InvalidApp", exe)); ok = false; continue; }
            if (bits is < MinBitsPerSecond or > MaxBitsPerSecond) { messages.Add(Text.Of("Limit.InvalidRate")); ok = false; continue; }
            if (NetProtection.IsProtected(exe, alsoProtected)) { messages.Add(Text.Of("Limit.Protected", exe)); ok = false; continue; }
            var l = new AppLimit(PolicyNameFor(exe), exe, bits, Session: true);
            if (saved.Any(x => x.PolicyName == l.PolicyName && !x.Session))
            { messages.Add(Text.Of("Limit.KeptPermanent", exe)); continue; }
            // Duplicate apps in one batch, including ones differing only in case, keep the first
            // rate given.
            if (todo.All(t => t.PolicyName != l.PolicyName)) todo.Add(l);
        }
        // With nothing to create, the result still carries the per-item messages; ok stays true if
        // every item was only kept permanent.
        if (todo.Count == 0) return new OperationResult(ok, messages, false);

        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Taken before any Replace so rollback below only drops entries this batch added.
            var existed = todo.ToDictionary(l => l.PolicyName, l => _journal.Contains(l.JournalId));
            foreach (var l in todo)
                _journal.Replace(l.JournalId, "Upload limit",
                    new UndoRecord { Kind = "qos", Target = l.PolicyName, Existed = false, Extra = Encode(l) }, l.ExeName);

            var r = await _shell.RunPowerShellAsync(
                QosBatch.CreateScript(todo.Select(l => new QosPolicySpec(l.PolicyName, l.ExeName, l.BitsPerSecond))), ct).ConfigureAwait(false);
            var outcome = QosBatch.ParseCreated(r);
            foreach (var l in todo)
            {
                if (outcome.Contains(l.PolicyName))
                    messages.Add(Text.Of("Limit.Applied", l.ExeName, LimitRate.Of(l.BitsPerSecond)));
                else
                {
                    ok = false;
                    if (!existed[l.PolicyName]) _journal.Remove(l.JournalId);
                    // If the script itself succeeded, the failing app is named; otherwise the
                    // script's error is shown.
                    messages.Add(Text.Of("Limit.Failed", r.Ok ? l.ExeName : r.ErrorSummary));
                }
            }
            return new OperationResult(ok, messages, false);
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Drops the session cap for one app.</summary>
    public async Task<bool> RemoveSessionLimitAsync(string exe, CancellationToken ct = default)
    {
        var name = PolicyNameFor(exe ?? "");
        // Permanent limits are never removed here; the method returns false for them.
        var l = Current().FirstOrDefault(a => a.Session && a.PolicyName == name);
        if (l is null) return false;
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var r = await _shell.RunPowerShellAsync(RemoveScript(l.PolicyName), ct).ConfigureAwait(false);
            if (!r.Ok) return false;
            _journal.Remove(l.JournalId);
            return true;
        }
        finally { _journal.OperationLock.Release(); }
    }

    /// <summary>Re-creates every PERMANENT policy after a reboot. Idempotent — deletes first.</summary>
    public async Task<int> ReapplyAsync(CancellationToken ct = default)
    {
        // Reads the journal before locking and counts each successful re-create; failures are not
        // retried.
        var limits = Current().Where(l => !l.Session).ToList();  // session caps are not re-applied
        if (limits.Count == 0) return 0;
        int ok = 0;
        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var l in limits)
                if ((await _shell.RunPowerShellAsync(CreateScript(l), ct).ConfigureAwait(false)).Ok) ok++;
        }
        finally { _journal.OperationLock.Release(); }
        return ok;
    }
}
