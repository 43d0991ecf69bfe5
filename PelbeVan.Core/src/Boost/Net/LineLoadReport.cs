using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Relatorio de sessao: nomeia ate 3 processos que nao sao do jogo com mais trafego
/// (ex.: "AnyDesk enviou 230 MB a 4.2 Mbps").
/// Um processo so conta se atingir a taxa media minima E o volume minimo; processos
/// do jogo (por chave ou nome) sao excluidos. A ordem e por total de bytes.
/// Puramente em memoria: nao le registro, nao chama o sistema, nao escreve em disco.
/// Sem processos relevantes, o texto e "Lever.Report.None".
/// </summary>
public static class LineLoadReport
{
    /// <summary>Taxa media (bits/s) sobre a sessao a partir da qual um processo nao-jogo conta no relatorio.</summary>
    public const double MinAverageBps = 500_000;

    /// <summary>Volume minimo (bytes, no sentido dominante) para o processo contar no relatorio.</summary>
    public const long MinBytes = 20_000_000L;

    public const int MaxApps = 3;

    public static LineLoadSummary Build(
        IEnumerable<(string Key, string Name, long Sent, long Received)> apps,
        TimeSpan duration,
        IEnumerable<string> gameExes)
    {
        // The session counts as at least 60 s. For example, 30 MB in 10 s is rated 30,000,000 × 8
        // / 60 = 4.0 Mbps, not 24 Mbps.
        var seconds = Math.Max(60, duration.TotalSeconds);
        var game = new HashSet<string>(
            gameExes.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var top = apps
            .Where(a => !game.Contains(a.Key) && !game.Contains(a.Name))
            .Select(a => {
                // A tie counts as mostly sending.
                var mostlySending = a.Sent >= a.Received;
                var dominant = mostlySending ? a.Sent : a.Received;
                // The rate uses only the dominant direction, not sent plus received.
                return new LineLoadItem(a.Key, a.Name, a.Sent, a.Received, mostlySending, dominant * 8.0 / seconds);
            })
            .Where(i => i.AverageBps >= MinAverageBps && Math.Max(i.SentBytes, i.ReceivedBytes) >= MinBytes)
            .OrderByDescending(i => i.SentBytes + i.ReceivedBytes)
            .Take(MaxApps)
            .ToList();

        if (top.Count == 0)
            return new LineLoadSummary(top, Text.Of("Lever.Report.None"));

        var parts = top.Select(i => Text.Of(i.MostlySending ? "Lever.Report.Sent" : "Lever.Report.Received",
            i.Name,
            Math.Round((i.MostlySending ? i.SentBytes : i.ReceivedBytes) / 1_000_000.0),
            Math.Round(i.AverageBps / 1_000_000.0, 1))).ToList();
        // parts has 1 to 3 entries here, because top is non-empty and capped at MaxApps.
        var list = parts.Count switch
        {
            1 => parts[0],
            2 => Text.Of("Lever.Report.Two", parts[0], parts[1]),
            _ => Text.Of("Lever.Report.Three", parts[0], parts[1], parts[2]),
        };
        return new LineLoadSummary(top, Text.Of("Lever.Report.Line", list));
    }
}

public sealed record LineLoadItem(
    string Key,
    string Name,
    long SentBytes,
    long ReceivedBytes,
    bool MostlySending,
    double AverageBps);

public sealed record LineLoadSummary(
    IReadOnlyList<LineLoadItem> Top,
    Text Text);
