namespace PelbeVan.Core.Diagnostics;

/// <summary>Where a hint points the user.</summary>
public enum HintTarget
{
    /// <summary>
    /// Members are numbered implicitly from 0, so reordering changes their values.
    /// </summary>
    Optimize,
    GameMode,
    Box,
    /// <summary>A hint with nowhere to go; last, so the others keep their values.</summary>
    None,
}
