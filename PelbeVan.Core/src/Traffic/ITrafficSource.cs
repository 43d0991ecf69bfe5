namespace PelbeVan.Core.Traffic;

/// <summary>
/// Source of per-process network bytes.
/// </summary>
public interface ITrafficSource : IDisposable
{
    /// <summary>Starts the source; calling it again while running returns <c>true</c>.</summary>
    bool Start();

    /// <summary>Bytes per process since the last call.</summary>
    IReadOnlyList<ProcessBytes> Drain();

    /// <summary>
    /// Drain empties its window on each call, so only one consumer should drain; EventsLost above
    /// zero means totals can undercount.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Number of events lost by the provider.</summary>
    long EventsLost { get; }

    /// <summary>Raised with the PID of a process that has traffic.</summary>
    event Action<int>? ProcessSeen;
}
