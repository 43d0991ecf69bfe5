using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Live;

/// <summary>A notification the policy decided to show. Nothing below renders it.</summary>
public sealed record AlertDecision(
    LiveEventKind Kind,
    Text Title,
    Text Body,
    string EventId);
