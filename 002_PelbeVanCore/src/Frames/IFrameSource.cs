namespace PelbeVan.Core.Frames;

/// <summary>Oyuna enjekte edilen OSD olmadan, süreci etkilemeden kare süreleri üretir.</summary>
/// <summary>
/// Source of frame measurements for a game's processes.
/// </summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// May turn false without a Stop call when capture ends by itself.
    /// </summary>
    /// <summary>
    /// Start returning true does not mean a new run; IsRunning and Stop's null reflect idle.
    /// </summary>
    bool IsRunning { get; }
    /// <summary>Belirtilen süreçlerin kare sürelerini toplamaya başlar.</summary>
    /// <summary>
    /// Starts measuring the given process IDs. Already running: <c>true</c>.
    /// </summary>
    bool Start(IReadOnlyCollection<int> pids);
    /// <summary>Toplanan süreçlerden en çok kare üreteni, yeterli kare yoksa null.</summary>
    /// <summary>Stops the measurement; <c>null</c> if it was not running.</summary>
    FrameStats? Stop();
}
