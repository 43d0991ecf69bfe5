using PelbeVan.Core.Games;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>
/// A system switch that is armed per game and restored afterwards.
/// </summary>
public interface IArmedLever
{
    string Id { get; }
    bool Pending { get; }

    /// <summary>Games that have armed this switch.</summary>
    IReadOnlyList<ArmedGame> ArmedGames { get; }
    /// <summary>
    /// Several games can hold the switch at once; disarming one is keyed only by its game ID.
    /// </summary>
    Task<LeverResult> ArmAsync(ArmedGame game, CancellationToken ct = default);
    Task<LeverResult> DisarmAsync(string? gameId = null, CancellationToken ct = default);
}
