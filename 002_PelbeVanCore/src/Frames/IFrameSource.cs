namespace PelbeVan.Core.Frames;

/// <summary>Oyuna enjekte edilen OSD olmadan, süreci etkilemeden kare süreleri üretir.</summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// May turn false without a Stop call when capture ends by itself.
    /// </summary>
    bool IsRunning { get; }
    /// <summary>Belirtilen süreçlerin kare sürelerini toplamaya başlar.</summary>
    bool Start(IReadOnlyCollection<int> pids);
    /// <summary>Toplanan süreçlerden en çok kare üreteni, yeterli kare yoksa null.</summary>
    FrameStats? Stop();
}
