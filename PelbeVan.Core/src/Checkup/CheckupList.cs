namespace PelbeVan.Core.Checkup;

/// <summary>
/// Null sources are treated as empty. Ids differing only in case collapse to the first one in
/// source order.
/// </summary>
public static class CheckupList
{
    /// <summary>Sorting rank: open work first, the rest after.</summary>
    static int StateRank(CheckupState s) => s switch
    {
        CheckupState.ToDo => 0,
        CheckupState.AutoInGame => 1,
        CheckupState.Info => 2,
        _ => 3,   // already closed, sink to the bottom
    };

    /// <summary>Merges the sources: id-deduplicated (first one wins), and orders first by
    /// what needs attention (ToDo, then AutoInGame, then Info, closed states last),
    /// then by impact, area and id.</summary>
    public static IReadOnlyList<CheckupItem> Merge(params IEnumerable<CheckupItem>?[] sources) =>
        sources.SelectMany(s => s ?? Enumerable.Empty<CheckupItem>())
               .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
               .Select(g => g.First())
               .OrderBy(i => StateRank(i.State))
               .ThenBy(i => i.Impact)
               .ThenBy(i => i.Area)
               .ThenBy(i => i.Id, StringComparer.Ordinal)
               .ToList();

    /// <summary>Counts per impact — only open points count.</summary>
    public static (int High, int Medium, int Low) ToDoCounts(IEnumerable<CheckupItem> items)
    {
        var open = items.Where(i => i.NeedsAction).ToList();
        return (open.Count(i => i.Impact == CheckupImpact.High),
                open.Count(i => i.Impact == CheckupImpact.Medium),
                open.Count(i => i.Impact == CheckupImpact.Low));
    }
}
