using System.Collections.Generic;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>
///     Ids das 7 alças do PC.
/// </summary>
public static class PcLevers
{
    public const string Power = "pc.power";      // Plano de energia.
    public const string Capture = "pc.gamedvr";  // Gravação em segundo plano.
    public const string GameMode = "pc.gamemode";// Modo de Jogo.
    public const string Display = "pc.display";  // Tela.
    public const string Background = "pc.background";// Segundo plano.
    public const string Nvidia = "pc.nvidia";    // Ajustes do driver NVIDIA.
    /// <summary>
    /// Returned as GpuPreferenceLever.Id. It is one of the two ids IsArmed accepts.
    /// </summary>
    public const string GpuPref = "pc.gpupref";  // Preferência de GPU de alto desempenho.

    // Tweak equivalente à alça, quando existe.
    public static string? TweakOf(string id) => id switch
    {
        PcLevers.Power => "sys.powerplan",
        PcLevers.Capture => "sys.gamedvr",
        PcLevers.GameMode => "sys.gamemode",
        _ => null
    };

    // Alças armadas por exe.
    public static bool IsArmed(string id) => id is PcLevers.Nvidia or PcLevers.GpuPref;

    /// <summary>
    /// Lists all seven constants above, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Power, Capture, GameMode, Display, Background, Nvidia, GpuPref];
}
