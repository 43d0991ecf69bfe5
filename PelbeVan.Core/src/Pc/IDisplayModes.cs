namespace PelbeVan.Core.Pc;

/// <summary>
/// Display modes of the monitor: the current one, the desktop one and all valid ones.
/// </summary>
public interface IDisplayModes
{
    /// <summary>
    /// Current and Desktop are queried separately and can differ.
    /// </summary>
    DisplayMode Current();
    DisplayMode Desktop();
    IReadOnlyList<DisplayMode> Modes();

    /// <summary>Sets the refresh rate for the current resolution.</summary>
    bool SetFrequency(int hz);
}
