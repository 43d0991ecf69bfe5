using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// Caps the bandwidth Windows Update may use, through the Delivery Optimization
/// policies. These are HKLM policies, so they hold for every app and user.
///
/// This controls HOW FAST updates download, not WHEN. Downloads are never deferred.
/// </summary>
public sealed class WindowsUpdateLimit
{
    public const string JournalId = "wu.limit";
    public const string PolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";
    public const string BackgroundName = "DOMaxBackgroundDownloadBandwidth";
    public const string ForegroundName = "DOMaxForegroundDownloadBandwidth";

    private readonly IRegistry _registry;
    private readonly ChangeJournal _journal;

    public WindowsUpdateLimit(IRegistry registry, ChangeJournal journal) { _registry = registry; _journal = journal; }

    /// <summary>KB/s on either channel; null when that channel is unlimited.</summary>
    public (uint? BackgroundKBps, uint? ForegroundKBps) Current() =>
        (ReadDWord(_registry.Get(RegHive.LocalMachine, PolicyPath, BackgroundName)),
         ReadDWord(_registry.Get(RegHive.LocalMachine, PolicyPath, ForegroundName)));

    /// <summary>
    /// Reflects only the journal; a cap set outside PelbeVan still shows in Current.
    /// </summary>
    public bool IsSetByPelbeVan => _journal.Contains(JournalId);

    /// <summary>
    /// For the checkup's updates card: PelbeVan's own lasting cap, a cap some other policy set,
    /// or none.
    /// </summary>
    public Checkup.WuLimitStatus Status =>
        IsSetByPelbeVan ? Checkup.WuLimitStatus.PelbeVanPermanent
        : Current() is (null, null) ? Checkup.WuLimitStatus.None
        : Checkup.WuLimitStatus.OtherPolicy;

    public async Task<OperationResult> SetAsync(uint kilobytesPerSecond, CancellationToken ct = default)
    {
        // 32 KB/s is 256 kbps and 1,250,000 KB/s is 10 Gbps (1000-byte KB), the same bounds
        // AppLimiter uses.
        if (kilobytesPerSecond is < 32 or > 1_250_000) return OperationResult.Fail(Text.Of("Limit.InvalidRate"));

        await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var name in new[] { BackgroundName, ForegroundName })
            {
                // Each value's prior state is journaled before it is overwritten, so undo can
                // restore it.
                _journal.Record(JournalId, "Windows Update download limit",
                    RegCodec.ToUndo(RegHive.LocalMachine, PolicyPath, name,
                        _registry.Get(RegHive.LocalMachine, PolicyPath, name)));
                // An exception after the first value is written leaves that value changed but
                // already journaled.
                _registry.Set(RegHive.LocalMachine, PolicyPath, name, RegValue.DWord(kilobytesPerSecond));
            }
            return OperationResult.Ok(Text.Of("WuLimit.Applied", LimitRate.Of(LimitRate.FromKilobytesPerSecond(kilobytesPerSecond))));
        }
        catch (Exception ex) { return OperationResult.Fail(Text.Of("WuLimit.Failed", ex.ToText())); }
        finally { _journal.OperationLock.Release(); }
    }

    internal static uint? ReadDWord(RegValue? v)
    {
        // Missing values or values of any other registry type read as unlimited.
        return v is not null && v.Kind == RegKind.DWord ? Convert.ToUInt32(v.Data) : null;
    }
}
