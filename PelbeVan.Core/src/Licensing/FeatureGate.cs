using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Licensing;

/// <summary>
/// Says which features the current licence opens. The status is read on every call, so the gate follows
/// licence changes.
/// </summary>
public sealed class FeatureGate(Func<LicenseStatus> status) : IOptimizationGate
{
    /// <summary>Free features work without a licence; every other one needs a valid licence.</summary>
    private static readonly IReadOnlyDictionary<Feature, FeatureAccess> Access = Enum.GetValues<Feature>()
        .ToDictionary(f => f, f => f is Feature.SpeedTest or Feature.ConnectionCheck or Feature.DnsBenchmark
            or Feature.IspReport or Feature.RestoreAll ? FeatureAccess.Free : FeatureAccess.LicenseRequired);

    public bool Allows(Feature feature) =>
        Access[feature] == FeatureAccess.Free || status().AllowsOptimizations;

    /// <summary>Null when optimizations are allowed.</summary>
    public Text? BlockReason
    {
        get
        {
            var s = status();
            return s.AllowsOptimizations ? null : Text.Of("Lic.Locked", s.Message);
        }
    }
}
