/*
 * Reads, writes and deletes named values and lists subkeys under HKLM or HKCU, always through the
 * 64-bit view. On non-Windows, and on any exception, Get returns null, Delete false and SubKeys an
 * empty list, while Set throws instead. Each call opens and disposes its own keys, so no state is
 * shared between calls.
 */
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using Microsoft.Win32;

namespace PelbeVan.Core.Services;

/// <summary>
/// Direct registry access through the 64-bit registry view.
/// </summary>
public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Any hive other than LocalMachine maps to CurrentUser.
    /// </summary>
    private static RegistryKey Base(RegHive hive)
        => RegistryKey.OpenBaseKey(hive == RegHive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                                   RegistryView.Registry64);

    public RegValue? Get(RegHive hive, string path, string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = Base(hive);
            using var key = baseKey.OpenSubKey(path, false);
            if (key is null) return null;

            // Reads ExpandString data as stored, so %VAR% text is returned unexpanded.
            var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (raw is null) return null;

            // Other kinds, such as QWord or MultiString, give null, the same as a missing value. A
            // DWord comes back as int, and the unchecked cast maps -1 to 4294967295.
            return key.GetValueKind(name) switch
            {
                RegistryValueKind.DWord => RegValue.DWord(unchecked((uint)(int)raw)),
                RegistryValueKind.String or RegistryValueKind.ExpandString => RegValue.Str((string)raw),
                RegistryValueKind.Binary => RegValue.Bin((byte[])raw),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    public void Set(RegHive hive, string path, string name, RegValue value)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var baseKey = Base(hive);
        // Creates any missing keys along the path.
        using var key = baseKey.CreateSubKey(path, true)
                        ?? throw new LocalizedException(Text.Of("Reg.OpenFailed", path));

        switch (value.Kind)
        {
            case RegKind.DWord:
                // A value above int.MaxValue keeps its 32 bits: 4294967295 is stored as int -1.
                key.SetValue(name, unchecked((int)Convert.ToUInt32(value.Data)), RegistryValueKind.DWord);
                break;
            case RegKind.String:
                key.SetValue(name, (string)value.Data, RegistryValueKind.String);
                break;
            default:
                key.SetValue(name, (byte[])value.Data, RegistryValueKind.Binary);
                break;
        }
    }

    public bool Delete(RegHive hive, string path, string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var baseKey = Base(hive);
            using var key = baseKey.OpenSubKey(path, true);
            // False when the key or value is missing, so true means a value was actually removed.
            if (key is null || key.GetValue(name) is null) return false;
            key.DeleteValue(name, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public IReadOnlyList<string> SubKeys(RegHive hive, string path)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try
        {
            using var baseKey = Base(hive);
            using var key = baseKey.OpenSubKey(path, false);
            // A missing key gives an empty list.
            return key?.GetSubKeyNames() ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
