namespace PelbeVan.Core.Frames;

/// <summary>Oyuna enjekte edilen OSD olmadan, süreci etkilemeden kare süreleri üretir.</summary>
/// <remarks>
/// Source of frame measurements for a game's processes.
/// </remarks>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// May turn false without a Stop call when capture ends by itself.
    /// </summary>
    /// <remarks>
    /// Start returning true does not mean a new run; IsRunning and Stop's null reflect idle.
    /// </remarks>
    bool IsRunning { get; }
    /// <summary>Belirtilen süreçlerin kare sürelerini toplamaya başlar.</summary>
    /// <remarks>
    /// Starts measuring the given process IDs. Already running: <c>true</c>.
    /// </remarks>
    bool Start(IReadOnlyCollection<int> pids);
    /// <summary>Toplanan süreçlerden en çok kare üreteni, yeterli kare yoksa null.</summary>
    /// <remarks>Stops the measurement; <c>null</c> if it was not running.</remarks>
    FrameStats? Stop();
}
