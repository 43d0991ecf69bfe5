namespace PelbeVan.Core.Pc;

/// <summary>
/// One startup program: its Run value name or Startup-folder file name (which is also its
/// StartupApproved value name), the command, where it is registered and whether Windows starts it.
/// </summary>
public sealed record StartupEntry(string Name, string Command, StartupScope Scope, bool Enabled)
{
    /// <summary>Registered for every user of the machine (HKLM or the common folder).</summary>
    public bool ForAllUsers => Scope is StartupScope.MachineRun or StartupScope.MachineRun32 or StartupScope.CommonFolder;
}

/// <summary>What the checkup shows of the startup list.</summary>
public static class StartupPrograms
{
    /// <summary>Windows' own entries: never shown, disabled or undone.</summary>
    private static readonly string[] WindowsOwn = ["SecurityHealth", "WindowsDefender"];

    public static bool IsWindowsOwn(string name) =>
        WindowsOwn.Contains(Path.GetFileNameWithoutExtension(name.Trim()), StringComparer.OrdinalIgnoreCase);

    /// <summary>Display names of the enabled entries that are not Windows' own.</summary>
    public static IReadOnlyList<string> Enabled(IReadOnlyList<StartupEntry> entries) =>
        entries.Where(e => e.Enabled && !IsWindowsOwn(e.Name))
            .Select(e => e.Scope is StartupScope.UserFolder or StartupScope.CommonFolder
                ? Path.GetFileNameWithoutExtension(e.Name) : e.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
