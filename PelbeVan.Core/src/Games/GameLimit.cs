using System.Text.Json.Serialization;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Games;

/// <summary>"During a game": one of the user's own app caps (<see cref="AppLimit"/>)
/// clamped to a maximum rate while a game is detected.</summary>
public sealed class GameLimit
{
    public string Exe { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>The during-game ceiling in bits per second. 0 = uncapped.</summary>
    public ulong Bps { get; set; }

    /// <summary>Legacy Mbit/s field (older settings files): read as migrate-on-load @ 1000000.
    /// Not written when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Mbps { get; set; }

    public string? DisplayName { get; set; }
    public string? ImagePath { get; set; }

    /// <summary>The effective ceiling: <see cref="Bps"/>, else the legacy Mbit/s value.
    /// 0 = no cap.</summary>
    [JsonIgnore]
    public ulong EffectiveBps => Bps > 0 ? Bps : (Mbps <= 0 ? 0 : (ulong)Mbps * 1_000_000UL);
}
