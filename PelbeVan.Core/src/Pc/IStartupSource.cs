using PelbeVan.Core.Models;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Reads the Windows startup entries: Run keys and Startup folders.
/// </summary>
public interface IStartupSource
{
    /// <summary>All startup entries.</summary>
    IReadOnlyList<StartupEntry>? List();
}
