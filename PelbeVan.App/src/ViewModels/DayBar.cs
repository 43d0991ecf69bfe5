namespace PelbeVan.App.ViewModels;

/// <summary>One day's column of the week's graph on the Home panel.</summary>
public sealed record DayBar(string Label, double Height, bool IsToday, string Tip);
