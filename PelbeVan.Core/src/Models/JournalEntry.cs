namespace PelbeVan.Core.Models;

/// <summary>One applied change in the journal: the tweak, when, and the records that undo it.</summary>
public sealed class JournalEntry
{
    public string TweakId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Detail { get; set; }
    public DateTime AppliedUtc { get; set; } = DateTime.UtcNow;
    public List<UndoRecord> Undo { get; set; } = new();
}
