namespace PelbeVan.Core.Boost.Pc;

/// <summary>The path of the executable a process was loaded from.</summary>
public interface IExePathSource
{
    /// <summary>
    /// Several PIDs can share one executable name; the result may be null.
    /// </summary>
    string? PathOf(IReadOnlyList<int> pids, string exeName);
}
