/*
 * Keeps registry values in one dictionary keyed by hive, key path and value name. The hive is
 * compared exactly; the path and the name are compared ignoring case. Subkeys are derived from the
 * paths of stored values, so a key exists only while some value lies under it.
 */
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Tests.Fakes;

/// <summary>An in-memory registry: paths and names match case-insensitively, as in Windows.</summary>
public sealed class FakeRegistry : IRegistry
{
    private readonly Dictionary<(RegHive, string, string), RegValue> _values = new(new KeyComparer());

    public RegValue? Get(RegHive hive, string path, string name) =>
        _values.TryGetValue((hive, path, name), out var v) ? v : null;

    /// <summary>
    /// Setting an existing entry under another casing replaces the value but keeps the casing first
    /// stored.
    /// </summary>
    public void Set(RegHive hive, string path, string name, RegValue value) => _values[(hive, path, name)] = value;

    public bool Delete(RegHive hive, string path, string name) => _values.Remove((hive, path, name));

    public IReadOnlyList<string> SubKeys(RegHive hive, string path)
    {
        // Both "Software" and "Software\" give the prefix "Software\". A value at "Software\A\B"
        // yields "A", and one at "Software\a" yields "a", which Distinct folds into "A". Values on
        // "Software" itself don't match.
        var prefix = path.TrimEnd('\\') + '\\';
        return _values.Keys
            .Where(k => k.Item1 == hive && k.Item2.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Item2[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private sealed class KeyComparer : IEqualityComparer<(RegHive, string, string)>
    {
        public bool Equals((RegHive, string, string) a, (RegHive, string, string) b) =>
            a.Item1 == b.Item1 && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(a.Item3, b.Item3, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes the same ignore-case forms that Equals compares, so keys equal in any casing land
        /// in the same bucket.
        /// </summary>
        public int GetHashCode((RegHive, string, string) k) => HashCode.Combine(k.Item1,
            StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item2), StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item3));
    }
}
