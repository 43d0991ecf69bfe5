using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Boost.Net;

/// <summary>Caps background Windows update downloads during a session.</summary>
/// <remarks>
/// Sets Delivery Optimization's <c>DOMaxBackgroundDownloadBandwidth</c> policy to a share of the
/// measured downlink while the session runs, and removes it on restore. A bandwidth policy
/// another holder wrote is never overwritten.
/// </remarks>
public sealed class DeliveryLever : ISessionLever
{
    public const string LeverId = "net.updates";
    public const string StateFileName = "game.net.updates.json";
    /// <summary>Windows 10 2004 (build 19041), the oldest build this lever acts on.</summary>
    public const int MinBuild = 19041;
    /// <summary>Ten percent of the measured downlink for background delivery, during the session only.</summary>
    public const double DownShare = 0.10;
    /// <summary>Floor: 256 kbit/s. A slower link still gets this much.</summary>
    public const ulong MinBps = 256_000;
    /// <summary>Ceiling: 50 Mbit/s.</summary>
    public const ulong MaxBps = 50_000_000;

    /// <summary>What to grant when nothing has been measured yet: 2 Mbit/s.</summary>
    public const ulong FallbackBps = 2_000_000;

    public static readonly IReadOnlyList<string> BandwidthPolicies =
    [
        "DOMaxBackgroundDownloadBandwidth",
        "DOMaxForegroundDownloadBandwidth",
        "DOPercentageMaxBackgroundBandwidth",
        "DOPercentageMaxForegroundBandwidth",
        "DOSetHoursToLimitBackgroundDownloadBandwidth",
        "DOSetHoursToLimitForegroundDownloadBandwidth",
        "DOMaxDownloadBandwidth",
        "DOPercentageMaxDownloadBandwidth",
    ];

    private readonly IRegistry _registry;
    private readonly ChangeJournal _journal;
    private readonly string _statePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Measured downlink for this apply; null when nothing has been measured yet.</summary>
    public double? DownlinkBps { get; set; }

    public DeliveryLever(IRegistry registry, ChangeJournal journal, string dataDir)
    {
        _registry = registry;
        _journal = journal;
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    public string Id => LeverId;
    public LeverDomain Domain => LeverDomain.Connection;
    /// <summary>
    /// A record on disk means a cap written by this lever may still be in place.
    /// </summary>
    public bool Pending => File.Exists(_statePath);

    /// <summary>
    /// What value is granted on this link for this session.
    /// </summary>
    public static uint KilobytesFor(double? downlinkBps)
    {
        // Units are bits per second. 100 Mbit/s gives 10,000,000, inside the range. 1 Mbit/s
        // gives 100,000, raised to the 256,000 floor. Null, zero, negative, NaN or infinite input
        // uses the 2,000,000 fallback.
        var bps = (ulong)(downlinkBps is { } v && double.IsFinite(v) && v > 0
            ? Math.Clamp(v * DownShare, MinBps, MaxBps)
            : FallbackBps);
        return Math.Max(32, LimitRate.ToKilobytesPerSecond(bps));
    }

    private RegValue? Read(string name)
        => _registry.Get(RegHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", name);

    public async Task<LeverResult> ApplyAsync(SessionContext ctx, CancellationToken ct = default)
    {
        if (ctx.WindowsBuild < MinBuild)
            return LeverResult.Skip(Id, Text.Of("Lever.net.updates.OldWindows"));
        if (!ctx.IsAdministrator) return LeverResult.Refuse(Id, Text.Of("Lever.net.NeedsAdmin"));

        // Apply and restore both take the gate before the journal lock. Keeping one order stops
        // each from holding one lock while waiting for the other.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try { return ApplyCore(); }
            finally { _journal.OperationLock.Release(); }
        }
        finally { _gate.Release(); }
    }

    private LeverResult ApplyCore()
    {
        var wrote = false;
        try
        {
            if (Pending)
            {
                var prior = LeverStateFile.Load<StateModel>(_statePath, out var broken);
                if (broken || prior == null)
                    // A damaged record is kept for inspection; apply fails closed.
                    return LeverResult.Fail(Id, Text.Of("Lever.net.updates.StateUnreadable"));

                var current = RegValue.DWord(prior.SetKilobytes);
                // If the registry still holds the recorded value, the earlier cap is reported as
                // applied and not rewritten, so a new DownlinkBps has no effect until restore.
                if (current.SameAs(Read("DOMaxBackgroundDownloadBandwidth")))
                    return new LeverResult(Id, LeverStatus.Applied, Text.Of("Lever.net.updates.Applied",
                        LimitRate.Of(LimitRate.FromKilobytesPerSecond(prior.SetKilobytes))));
                // Otherwise the record is stale, and it must be deleted before a fresh cap is
                // written.
                if (!LeverStateFile.Delete(_statePath)) return LeverResult.Fail(Id, Text.Of("Lever.net.updates.StateUnreadable"));
            }

            // A journalled permanent limit takes precedence, and the session cap stands aside.
            if (_journal.Contains("wu.limit"))
                return LeverResult.Already(Id, Text.Of("Lever.net.updates.Permanent"));
            // DOMaxBackgroundDownloadBandwidth is itself in the list, so a value left with no
            // record is treated as another holder's and refused.
            if (BandwidthPolicies.Any(n => Read(n) is not null)) return LeverResult.Refuse(Id, Text.Of("Lever.net.updates.Managed"));

            var kb = KilobytesFor(DownlinkBps);
            // The record is saved before the policy is written, so a crash in between still leaves
            // something for restore to match against.
            LeverStateFile.Save(_statePath, new StateModel { SetKilobytes = kb });
            wrote = true;
            _registry.Set(RegHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DOMaxBackgroundDownloadBandwidth", RegValue.DWord(kb));
            // The value is read back to confirm it took effect; a mismatch is rolled back and
            // reported as a failure.
            if (!RegValue.DWord(kb).SameAs(Read("DOMaxBackgroundDownloadBandwidth")))
            {
                RollBack(kb);
                return LeverResult.Fail(Id, Text.Of("Lever.net.updates.Failed", "?"));
            }
            return new LeverResult(Id, LeverStatus.Applied, Text.Of("Lever.net.updates.Applied",
                LimitRate.Of(LimitRate.FromKilobytesPerSecond(kb))));
        }
        catch (Exception ex)
        {
            // The record is written before the policy, so a failure after it is rolled back here.
            if (wrote) RollBack(KilobytesFor(DownlinkBps));
            return LeverResult.Fail(Id, Text.Of("Lever.net.updates.Failed", ex.ToText()));
        }
    }

    /// <remarks>Ours only.</remarks>
    private void RollBack(uint kb)
    {
        try
        {
            // The policy is deleted only while it still holds the value written here. The record
            // is kept unless that value is gone or changed, so a later restore can retry.
            if (RegValue.DWord(kb).SameAs(Read("DOMaxBackgroundDownloadBandwidth")))
                _registry.Delete(RegHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DOMaxBackgroundDownloadBandwidth");
            if (!RegValue.DWord(kb).SameAs(Read("DOMaxBackgroundDownloadBandwidth"))) LeverStateFile.Delete(_statePath);
        }
        catch { /* a stale record fails closed on the next restore */ }
    }

    public async Task<LeverResult> RestoreAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try { return RestoreCore(); }
            finally { _journal.OperationLock.Release(); }
        }
        finally { _gate.Release(); }
    }

    private LeverResult RestoreCore()
    {
        try
        {
            if (!Pending) return LeverResult.Gone(Id);
            var state = LeverStateFile.Load<StateModel>(_statePath, out var broken);
            if (broken || state == null)
            {
                // A damaged record is renamed aside with a UTC timestamp. After that Pending is
                // false, so a further restore reports Gone.
                try { File.Move(_statePath, _statePath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), true); } catch { }
                return LeverResult.Fail(Id, Text.Of("Lever.net.updates.StateUnreadable"));
            }

            var cur = Read("DOMaxBackgroundDownloadBandwidth");
            if (RegValue.DWord(state.SetKilobytes).SameAs(cur))
            {
                // The value still matches, but a permanent limit is now journalled, so the value
                // is left for it and only the record is dropped.
                if (_journal.Contains("wu.limit"))
                {
                    LeverStateFile.Delete(_statePath);
                    return new LeverResult(Id, LeverStatus.Removed, Text.Of("Lever.net.updates.ChangedMeanwhile"));
                }
                _registry.Delete(RegHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DOMaxBackgroundDownloadBandwidth");
                if (Read("DOMaxBackgroundDownloadBandwidth") is not null)
                    return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", "DOMaxBackgroundDownloadBandwidth"));
                // The record is deleted last, so a failed policy removal keeps it for another
                // attempt.
                return LeverStateFile.Delete(_statePath) ? LeverResult.Gone(Id) : LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", "state file"));
            }
            else
            {
                // The value was changed or removed by someone else. It is left alone and only the
                // record is dropped.
                LeverStateFile.Delete(_statePath);
                return cur is null
                    ? LeverResult.Gone(Id)
                    : new LeverResult(Id, LeverStatus.Removed, Text.Of("Lever.net.updates.ChangedMeanwhile"));
            }
        }
        catch (Exception ex)
        {
            return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", ex.ToText()));
        }
    }

    /// <summary>
    /// Only the written value is kept, and restore and re-apply compare the registry against it.
    /// </summary>
    public sealed class StateModel { public uint SetKilobytes { get; set; } }
}
