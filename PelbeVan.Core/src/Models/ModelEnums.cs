namespace PelbeVan.Core.Models;

/// <summary>Expected effect of a tweak.</summary>
public enum Effect { Unknown, Low, ToMeasure }

/// <summary>Risk of a tweak.</summary>
public enum Risk { None, Low, Moderate }

/// <summary>Category of a tweak.</summary>
public enum TweakCategory { Network, System }
