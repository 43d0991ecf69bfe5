using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Diagnostics;

/// <summary>One piece of advice: what was found, what to do, and where the app takes the user.</summary>
public sealed record OptimizeHint(string Id, HintTarget Target, Text Finding, Text Action);
