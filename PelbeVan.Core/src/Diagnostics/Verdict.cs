namespace PelbeVan.Core.Diagnostics;

/// <summary>Result of a diagnostic check.</summary>
public enum Verdict { Good, Watch, Fix, NotMeasured }
