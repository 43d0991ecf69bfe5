namespace PelbeVan.Core.Frames;

/// <summary>
/// Source of frame measurements for a game's processes.
/// </summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// Starts measuring the given process IDs. Already running: <c>true</c>.
    /// </summary>
    bool Start(IReadOnlyCollection<int> pids);

    /// <summary>Stops the measurement; <c>null</c> if it was not running.</summary>
    FrameStats? Stop();

    /// <summary>
    /// Start returning true does not mean a new run; IsRunning and Stop's null reflect idle.
    /// </summary>
    bool IsRunning { get; }
}
