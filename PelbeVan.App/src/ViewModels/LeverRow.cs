namespace PelbeVan.App.ViewModels;

/// <summary>
/// One "what I'd change for you" row on the Home panel: an icon, a headline and a short
/// explanation.
/// </summary>
public sealed record LeverRow(string Glyph, string Title, string Detail, bool Active);
