namespace PelbeVan.Core.Checkup;

/// <summary>Outcome of a fix, judged from measurements.</summary>
public enum FixVerdict { TooFewData, Neutral, Improved, Regressed }
