using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Licensing;

/// <summary>Reads hardware information of the machine.</summary>
public interface IHardwareProbe
{
    Task<HardwareInfo> ReadAsync(CancellationToken ct = default);
}

/// <summary>Gate in front of optimizations.</summary>
public interface IOptimizationGate
{
    Text? BlockReason { get; }
}

/// <summary>Protects and unprotects secret data.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect form a pair: Unprotect takes what Protect produced.
    /// </summary>
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
