using PelbeVan.Core.Gpu;

namespace PelbeVan.Core.Pc;

/// <summary>
/// GPU adapters with their display outputs.
/// </summary>
public interface IGpuOutputs
{
    /// <summary>
    /// Each entry groups one adapter with its display outputs.
    /// </summary>
    IReadOnlyList<GpuOutputs>? List();
}

/// <summary>
/// EDID of the monitor.
/// </summary>
public interface IMonitorEdid
{
    /// <summary>EDID bytes of the primary monitor; <c>null</c> if they cannot be found.</summary>
    byte[]? Primary();
}
