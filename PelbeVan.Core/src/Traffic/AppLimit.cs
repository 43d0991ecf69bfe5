using PelbeVan.Core.Models;

namespace PelbeVan.Core.Traffic;

/// <summary>Egy alkalmazás sávszélesség-limitje: .exe → bit/s.</summary>
public sealed record AppLimit(string PolicyName, string ExeName, ulong BitsPerSecond,
    bool Session = false)
{
    /// <summary>Journal-bejegyzés azonosítója: „qos." + policy-név.</summary>
    public string JournalId => "qos." + PolicyName;
}
