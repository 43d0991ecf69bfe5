namespace PelbeVan.Core.Frames;

/// <summary>
/// Bir ölçüm oturumunun referans değerlerle FPS/kare süresi karşılaştırması ve hükmü.
/// </summary>
public sealed record FrameReport(FrameSession Session, double? RefAvgFps, double? RefLow1Fps,
    double? RefFrameMs, int LeversSessionNumber, GameVerdict Verdict);
