using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// Reads the byte counters of the network adapters.
/// </summary>
public interface IAdapterCounters
{
    IReadOnlyList<AdapterCounters> Read();
}
