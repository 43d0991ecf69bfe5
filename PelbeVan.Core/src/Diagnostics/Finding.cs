using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Diagnostics;

/// <summary>One diagnostic verdict line fed into the UI.</summary>
public sealed record Finding(string Area, Verdict Verdict, Text Summary, Text? Cause, Text? Advice, Text? AppRole);
