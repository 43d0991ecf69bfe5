using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// Directory of the running processes for the traffic view.
/// </summary>
public interface IProcessDirectory
{
    /// <summary>All processes running right now.</summary>
    IReadOnlyList<ProcessEntry> Snapshot();

    /// <summary>PID → names of the services running in that process.</summary>
    IReadOnlyDictionary<int, IReadOnlyList<string>> Services();

    /// <summary>File description of an executable; <c>null</c> if there is none.</summary>
    string? FileDescription(string imagePath);

    /// <summary>Process info by PID; <c>null</c> if it is not found.</summary>
    ProcessEntry? Lookup(int pid);
}
