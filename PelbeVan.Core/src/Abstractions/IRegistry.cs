namespace PelbeVan.Core.Abstractions;

/// <summary>Kind of registry value.</summary>
public enum RegKind { DWord, String, Binary }

/// <summary>
/// Only these two hives are reachable through IRegistry. Set creates missing paths, while Get
/// reports a missing path or value as null, not as an error.
/// </summary>
public enum RegHive { LocalMachine, CurrentUser }

/// <summary>The registry of the real system, as the core sees it.</summary>
public interface IRegistry
{
    /// <summary>`null` if there is no such value (or path); not an error.</summary>
    RegValue? Get(RegHive hive, string path, string name);

    /// <summary>Creates the path if it is missing and writes the value with type `value.Kind`.</summary>
    void Set(RegHive hive, string path, string name, RegValue value);

    /// <summary>Removes the value.</summary>
    bool Delete(RegHive hive, string path, string name);

    /// <summary>Direct sub-keys of a path, without the path prefix.</summary>
    IReadOnlyList<string> SubKeys(RegHive hive, string path);
}
