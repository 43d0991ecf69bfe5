using PelbeVan.Core.Models;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Where a startup entry is registered.
/// </summary>
public enum StartupScope
{
    /// <summary>Run key of the current user (<c>HKCU\...\Run</c>).</summary>
    UserRun,
    /// <summary>Run key of the machine (<c>HKLM\...\Run</c>).</summary>
    MachineRun,
    /// <summary>32-bit Run key of the machine (<c>HKLM\...\Wow6432Node\...\Run</c>).</summary>
    MachineRun32,
    /// <summary>Startup folder of the current user (<c>%AppData%\...\Startup</c>).</summary>
    UserFolder,
    /// <summary>Common startup folder (<c>%ProgramData%\...\Startup</c>).</summary>
    CommonFolder,
}
