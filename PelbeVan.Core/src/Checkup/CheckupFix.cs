namespace PelbeVan.Core.Checkup;

/// <summary>
/// A checkup point that went from ToDo to closed: when that was seen, and when it was
/// last seen as ToDo.
/// </summary>
public sealed record CheckupFix(string Id, DateTime FixedUtc, DateTime? LastToDoUtc = null);
