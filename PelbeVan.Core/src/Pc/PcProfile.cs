using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelbeVan.Core.Pc;

/// <summary>Módulo de RAM: tamanho em bytes, velocidade nominal e velocidade configurada.</summary>
public sealed record RamModule(long Bytes, int RatedSpeed, int ConfiguredSpeed);

/// <summary>Perfil consolidado de hardware do PC.</summary>
public sealed record PcProfile
{
    /// <summary>CPU completa em string (ex.: "AMD Ryzen 7 9800X3D 8-Core Processor").</summary>
    public string CpuName { get; init; } = "";
    public int LogicalCores { get; init; }
    /// <summary>
    /// Empty defaults let the derived properties run without null checks when these are never set.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();
    public IReadOnlyList<RamModule> Ram { get; init; } = Array.Empty<RamModule>();

    public bool? IsLaptop { get; init; }
    public bool? OnBattery { get; init; }
    public bool? PowerSaver { get; init; }
    public int WindowsBuild { get; init; }                 // ex.: 26200
    public bool? MemoryIntegrity { get; init; }            // VBS/HVCI
    public bool? Hags { get; init; }                       // Hardware GPU scheduling
    public bool? WiFi { get; init; }                       // Wi-Fi
    public bool? GameBarInstalled { get; init; }
    public DisplayInfo? Display { get; init; }
    public bool? ModernStandby { get; init; }              // S0 ("Modern Standby") vs S3
    public int? RealGpuCount { get; init; }                // contagem de GPUs reais

    // ---- Propriedades derivadas ----

    /// <summary>"AMD" / "Intel" / "" se desconhecido.</summary>
    public string CpuVendor => CpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD"
        : CpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel"
        : "";

    /// <summary>"Ryzen 7 9800X3D" → true. CPU AMD com 3D V-Cache (X3D / HX3D).</summary>
    public bool IsX3D => CpuVendor == "AMD" && Regex.IsMatch(CpuName, @"\b\d{4}(HX)?X3D\b|\b\d{4}HX3D\b", RegexOptions.IgnoreCase);

    /// <summary>7900X3D / 7950X3D / 9900X3D / 9950X3D / 7945HX3D: X3D com dois CCDs.</summary>
    public bool IsX3DDualCcd => IsX3D && Regex.IsMatch(CpuName, @"\b(79[05]0|99[05]0)X3D\b|\b7945HX3D\b", RegexOptions.IgnoreCase);

    /// <summary>Intel híbrido: Core Ultra ou 12ª–14ª geração.</summary>
    public bool IsIntelHybrid => CpuVendor == "Intel" && (
        Regex.IsMatch(CpuName, @"Core\(TM\) Ultra|Core Ultra", RegexOptions.IgnoreCase) ||
        Regex.Match(CpuName, @"i[3579]-(1[2-4])\d{3}", RegexOptions.IgnoreCase).Success);

    /// <summary>GPU dedicada (não integrada) se existir; senão null.</summary>
    public GpuInfo? DedicatedGpu => Gpus.FirstOrDefault(g => !g.Integrated);

    /// <summary>
    /// This is an exact, case-sensitive comparison, so any other spelling of the vendor is not
    /// counted.
    /// </summary>
    public bool HasNvidiaGpu => Gpus.Any(g => g.Vendor == "NVIDIA");

    /// <summary>Tem GPU integrada E dedicada.</summary>
    public bool HasHybridGraphics => Gpus.Any(g => g.Integrated) && Gpus.Any(g => !g.Integrated);

    /// <summary>Algum módulo em velocidade abaixo da rated (XMP/EXPO desligado).
    ///      null - sem módulos ou com velocidade desconhecida.</summary>
    public bool? RamBelowRated => Ram.Count == 0 ? null
        : Ram.Any(r => r.RatedSpeed <= 0 || r.ConfiguredSpeed <= 0) ? null
        : Ram.Any(r => r.ConfiguredSpeed < r.RatedSpeed);

    /// <summary>Monitor rodando abaixo da própria frequência máxima na resolução atual.
    ///      null - sem dado do monitor.</summary>
    public bool? RefreshBelowMax => Display is null ? null : Display.CurrentHz < Display.MaxHzSameResolution;

    /// <summary>Dias desde a data do driver da GPU dedicada (ou primária). null - sem GPU ou data ausente.</summary>
    public int? GpuDriverAgeDays(DateTime nowUtc)
    {
        // With no dedicated GPU this falls back to the first GPU, which may be integrated. With an
        // empty list, g is null.
        var g = DedicatedGpu ?? Gpus.FirstOrDefault();
        // Both a null GPU and a missing driver date end up here as null.
        if (g?.DriverDate is not { } d) return null;
        // The cast truncates toward zero, so 36 hours gives 1 day, and a driver date later than
        // nowUtc gives a negative count.
        return (int)(nowUtc - d).TotalDays;
    }

    /// <summary>Vendor por substring: NVIDIA/GeForce, AMD/Radeon, Intel.</summary>
    public static string VendorOf(string name) =>
        name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ? "NVIDIA"
        : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "AMD"
        : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel"
        : "";

    /// <summary>NVIDIA sempre dedicada; Intel Arc A/B é dedicada; demais Intel são integradas;
    ///      AMD integrada se "Radeon Graphics", "Radeon Vega N Graphics" ou "Radeon NNNM" SEM RX.</summary>
    public static bool IsIntegratedName(string name)
    {
        var vendor = VendorOf(name);
        if (vendor == "NVIDIA") return false;
        // Every Intel name is integrated unless it names an Arc A or B model with a digit, such as
        // "Arc A770".
        if (vendor == "Intel") return !Regex.IsMatch(name, @"Arc\(TM\) A\d|Arc A\d|Arc\(TM\) B\d|Arc B\d", RegexOptions.IgnoreCase);
        // Only the listed APU name forms count as integrated, and any "RX" followed by a digit
        // overrides them. So "Radeon 780M" is integrated, while "Radeon RX 7600" and unmatched AMD
        // names are dedicated.
        if (vendor == "AMD") return Regex.IsMatch(name, @"Radeon(\(TM\))? (Graphics|Vega \d+ Graphics|\d{3}M)\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(name, @"RX\s?\d", RegexOptions.IgnoreCase);
        // A name with no recognised vendor is treated as dedicated.
        return false;
    }
}
