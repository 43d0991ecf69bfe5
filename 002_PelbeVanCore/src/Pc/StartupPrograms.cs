namespace PelbeVan.Core.Pc;

/// <summary>Rules over the startup entries.</summary>
public static partial class StartupPrograms
{
    /// <summary>Windows' own entries: never shown, turned off or undone.</summary>
    private static readonly HashSet<string> WindowsOwn = new(StringComparer.OrdinalIgnoreCase)
    {
        "SecurityHealth",
    };

    public static bool IsWindowsOwn(string name) => WindowsOwn.Contains(name);
}
