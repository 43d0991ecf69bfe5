using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Pc;

namespace PelbeVan.Core.Checkup;

/// <summary>
/// Pacote de entradas para <see cref="PcCheckup.Build"/>.
/// </summary>
public sealed record PcCheckupInputs
{
    /// <summary>Perfil da máquina.</summary>
    public PcProfile Profile { get; init; } = new PcProfile();

    /// <summary>Instante de referência (UTC) da avaliação.</summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Consentimento informado para itens que alteram configurações, como o "Alvo de RAM".</summary>
    public bool PcLeversConsent { get; init; }

    /// <summary>Plano do boost ("alavancas do PC"), quando houver.</summary>
    public IReadOnlyList<PcLeverDecision>? LeverPlan { get; init; }

    /// <summary>Regras de ambiente.</summary>
    public PcRules? Rules { get; init; }

    /// <summary>Fatos colhidos pelo coletor de observação do PC.</summary>
    public PcCheckupFacts Facts { get; init; } = new PcCheckupFacts();

    /// <summary>Último diagnóstico de throttling do hardware do jogo, se já houve captura.</summary>
    public ThrottleSummary? LastGameThrottle { get; init; }

    /// <summary>Itens do relatório de configuração do jogo (alinhamento de contagem de frames etc.).</summary>
    public IReadOnlyList<CheckupItem>? GameConfig { get; init; }
}
