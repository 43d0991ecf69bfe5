using PelbeVan.Core.Checkup;

namespace PelbeVan.Core.Games;

/// <summary>One game's settings file: the catalog game id, the path pattern under a known folder,
/// where its format is documented, and the checks read from it.</summary>
public sealed record GameConfigFile(string Game, string Path, string FormatSource, IReadOnlyList<GameConfigCheck> Checks);

/// <summary>One key of a game's settings file, with the values that cost frames or latency and the ones that do not.</summary>
public sealed record GameConfigCheck(string Id, string Section, string Key, IReadOnlyList<string> Bad,
    IReadOnlyList<string> Good, CheckupImpact Impact, int Steps, string? GpuVendor, string Source,
    string? Link, bool Verified)
{
    /// <summary>Root of the check's texts: <c>.Title</c>, <c>.Detail</c>, <c>.Ok</c>, <c>.Step1</c>...</summary>
    public string TextKey => "Checkup.Game." + Id;
}
