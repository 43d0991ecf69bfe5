namespace PelbeVan.Core.Pc;

/// <summary>
/// All GPU adapters in the system.
/// </summary>
public interface IGpuAdapters
{
    /// <summary>
    /// May list several adapters, e.g. integrated plus dedicated graphics.
    /// </summary>
    IReadOnlyList<GpuAdapter>? List();
}
