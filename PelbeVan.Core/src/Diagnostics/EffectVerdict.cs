namespace PelbeVan.Core.Diagnostics;

/// <summary>Effect of a change.</summary>
public enum EffectVerdict { Better, Same, Worse }
