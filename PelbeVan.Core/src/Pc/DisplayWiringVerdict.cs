namespace PelbeVan.Core.Pc;

/// <summary>Which GPU the display is wired to.</summary>
public enum DisplayWiringVerdict
{
    /// <summary>GPU/monitor data could not be read.</summary>
    Unknown,
    /// <summary>Does not apply to this machine.</summary>
    NotApplicable,
    /// <summary>The monitor is on the dedicated GPU.</summary>
    OnDedicated,
    /// <summary>The monitor is on the processor's integrated graphics.</summary>
    OnIntegrated,
}
