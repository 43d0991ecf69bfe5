namespace PelbeVan.Core.Checkup;

/// <summary>Outcome of a fix, judged from measurements.</summary>
public enum FixVerdict { TooFew, Same, Better, Worse }
