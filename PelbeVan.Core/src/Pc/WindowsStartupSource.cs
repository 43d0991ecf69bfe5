using Microsoft.Win32;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Pc;

/// <summary>
/// The startup list as Windows keeps it: the Run keys and the Startup folders, each entry's on/off
/// state taken from the matching <c>Explorer\StartupApproved</c> value. Value names cannot be listed
/// through <see cref="Abstractions.IRegistry"/>, so this reads the registry directly.
/// </summary>
public sealed class WindowsStartupSource : IStartupSource
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string Run32Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    public const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    public const string ApprovedRun = ApprovedRoot + "Run";
    public const string ApprovedRun32 = ApprovedRoot + "Run32";
    public const string ApprovedFolder = ApprovedRoot + "StartupFolder";

    /// <summary>Where the on/off state of an entry of this scope lives.</summary>
    public static (RegHive Hive, string Path) ApprovedKey(StartupScope scope) => scope switch
    {
        StartupScope.UserRun => (RegHive.CurrentUser, ApprovedRun),
        StartupScope.MachineRun => (RegHive.LocalMachine, ApprovedRun),
        StartupScope.MachineRun32 => (RegHive.LocalMachine, ApprovedRun32),
        StartupScope.UserFolder => (RegHive.CurrentUser, ApprovedFolder),
        _ => (RegHive.LocalMachine, ApprovedFolder),
    };

    /// <summary>All entries; null off Windows or when the list cannot be read.</summary>
    public IReadOnlyList<StartupEntry>? List()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var entries = new List<StartupEntry>();
            AddRun(entries, RegistryHive.CurrentUser, RunKey, StartupScope.UserRun);
            AddRun(entries, RegistryHive.LocalMachine, RunKey, StartupScope.MachineRun);
            AddRun(entries, RegistryHive.LocalMachine, Run32Key, StartupScope.MachineRun32);
            AddFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupScope.UserFolder);
            AddFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupScope.CommonFolder);
            return entries;
        }
        catch { return null; }
    }

    private static void AddRun(List<StartupEntry> entries, RegistryHive hive, string path, StartupScope scope)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(path, false);
        if (key is null) return;
        foreach (var name in key.GetValueNames())
        {
            if (name.Length == 0) continue;   // the key's default value is no program
            var command = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            entries.Add(new StartupEntry(name, command, scope, IsEnabled(scope, name)));
        }
    }

    private static void AddFolder(List<StartupEntry> entries, string folder, StartupScope scope)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(file);
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            entries.Add(new StartupEntry(name, file, scope, IsEnabled(scope, name)));
        }
    }

    /// <summary>A missing StartupApproved value is enabled; an odd first byte (03, 07) is disabled.</summary>
    private static bool IsEnabled(StartupScope scope, string name)
    {
        if (!OperatingSystem.IsWindows()) return true;
        var (hive, path) = ApprovedKey(scope);
        using var root = RegistryKey.OpenBaseKey(hive == RegHive.LocalMachine
            ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = root.OpenSubKey(path, false);
        return key?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }
}
