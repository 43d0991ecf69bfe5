namespace PelbeVan.Core.Frames;

/// <summary>
/// Bir ölçüm oturumunun kare-süresi dağılımı: FloorMs'ten başlayan, StepMs genişliğinde
/// 16 çubuk (binde) ve en yavaş %1'in düştüğü çubuk.
/// </summary>
public sealed record FrameSpread(double FloorMs, double StepMs, int[] Bins, int BadBin);
