namespace PelbeVan.App.ViewModels;

/// <summary>One speed-history entry.</summary>
public sealed record HistoryRow(string When, string Speeds, string Detail);

/// <summary>One key/value line shown in a result pane.</summary>
public sealed record KeyValueRow(string Label, string Value);

/// <summary>One effect-table cell: metric, values and verdict.</summary>
public sealed record EffectRow(string Metric, string Values, string VerdictText, string VerdictKey);
