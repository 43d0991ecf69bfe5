using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Games;

public sealed partial class GameSettings
{
    public const int MaxListItems = 50;

    /// <summary>Lever ids a user switch may name.</summary>
    private static IEnumerable<string> KnownLeverIds => Boost.Pc.PcLevers.All.Concat(NetLeverIds).Concat(["net.dscp", "net.wifi"]);

    /// <summary>
    /// A cleaned copy: legacy Mbit/s caps moved into <see cref="GameLimit.Bps"/>, invalid executables,
    /// out-of-range caps and unknown lever ids dropped, duplicates merged (the later entry wins) and
    /// every list capped at <see cref="MaxListItems"/>.
    /// </summary>
    public GameSettings Normalized()
    {
        var copy = Clone();
        copy.LimitDuringGame = (LimitDuringGame ?? [])
            .Where(l => l is not null && AppLimiter.IsValidExe(l.Exe?.Trim()))
            .Select(l => new GameLimit
            {
                Exe = l.Exe.Trim(),
                Enabled = l.Enabled,
                Bps = l.EffectiveBps,
                DisplayName = l.DisplayName is { Length: > 0 and <= 100 } n ? n : null,
                ImagePath = LimitList.CleanPath(l.ImagePath),
            })
            // 0 is "no cap"; any other value must be a rate the limiter accepts.
            .Where(l => l.Bps == 0 || l.Bps is >= AppLimiter.MinBitsPerSecond and <= AppLimiter.MaxBitsPerSecond)
            .GroupBy(l => l.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .Take(MaxListItems)
            .ToList();
        copy.UserGames = Exes(UserGames);
        copy.BackgroundExceptions = Exes(BackgroundExceptions);
        copy.DisabledLevers = (DisabledLevers ?? [])
            .Where(id => KnownLeverIds.Contains(id, StringComparer.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return copy;
    }

    private static List<string> Exes(IEnumerable<string>? list) => (list ?? [])
        .Select(e => e?.Trim())
        .Where(AppLimiter.IsValidExe)
        .Select(e => e!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(MaxListItems)
        .ToList();
}
