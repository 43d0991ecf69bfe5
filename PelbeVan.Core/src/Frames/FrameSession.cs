
namespace PelbeVan.Core.Frames;

/// <summary>
/// Bir ölçüm penceresi.
/// </summary>
public sealed record FrameSession(DateTime StartUtc, double Minutes, bool Levers,
    double AvgFps, double Low1Fps, double AvgFrameMs, double? GpuLoad, FrameSpread? Spread = null);
