using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Checkup;

/// <summary>
/// One checkup point: its id, area, impact and state, the localized title, detail and
/// steps, and an optional link and source.
/// </summary>
public sealed record CheckupItem(
    string Id, CheckupArea Area, CheckupImpact Impact, CheckupState State,
    Localization.Text Title, Localization.Text Detail,
    IReadOnlyList<Localization.Text> Steps, string? Link, string? Source)
{
    /// <summary>Only ToDo points count as open work.</summary>
    public bool NeedsAction => State == CheckupState.ToDo;
}
