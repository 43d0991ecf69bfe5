/*
 * Stores per-executable rate limits as JSON. Load normalizes what it reads and returns an empty
 * list for a missing file or any failure; Save writes the normalized form to a .tmp file and moves
 * it over the real one. Clone deep-copies through JSON without normalizing.
 */
using System.IO;
using System.Text.Json;

namespace PelbeVan.Core.Traffic;

public sealed class ConfiguredLimit
{
    public string Exe { get; set; } = "";
    public ulong Bps { get; set; }
    public string? DisplayName { get; set; }
    public string? ImagePath { get; set; }
}

/// <summary>`limits.list.json` in the app data directory. Up to 50 items, `Bps` 256000..1000000000,
/// absolute .exe path of at most 260 characters (no `\\` UNC), display name at most 100 characters —
/// odd entries are removed on load and before saving.</summary>
public sealed class LimitList
{
    public const string FileName = "limits.list.json";
    public const int MaxItems = 50;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public List<ConfiguredLimit> Items { get; set; } = [];

    /// <summary>
    /// Gives the path unchanged only if it is 4..260 characters, fully qualified, ending in .exe in
    /// any case, not starting with \\ and without invalid characters; otherwise null, e.g. for
    /// "a.exe".
    /// </summary>
    public static string? CleanPath(string? path)
        => path is { Length: > 3 and <= 260 } p && Path.IsPathFullyQualified(p)
           && p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
           && !p.StartsWith(@"\\", StringComparison.Ordinal)
           && p.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? p : null;

    /// <summary>
    /// Grouping before Take keeps case-insensitive duplicates from using up the 50 slots; of each
    /// group the last entry survives. A bad display name becomes null rather than dropping the
    /// entry.
    /// </summary>
    public LimitList Normalized() => new()
    {
        Items = (Items ?? [])
            .Where(i => i is not null && AppLimiter.IsValidExe(i.Exe) && i.Bps is >= LimitRate.AppMin and <= LimitRate.AppMax)
            .GroupBy(i => i.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last()) // later entry wins
            .Select(i => new ConfiguredLimit
            {
                Exe = i.Exe.Trim(),
                Bps = i.Bps,
                DisplayName = i.DisplayName is { Length: > 0 and <= 100 } n ? n : null,
                ImagePath = CleanPath(i.ImagePath),
            })
            .Take(MaxItems)
            .ToList(),
    };

    public static LimitList Load(string dataDir)
    {
        try
        {
            string p = Path.Combine(dataDir, FileName);
            return File.Exists(p)
                ? (JsonSerializer.Deserialize<LimitList>(File.ReadAllText(p), Json) ?? new()).Normalized()
                : new();
        }
        catch { return new(); }
    }

    public void Save(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        string p = Path.Combine(dataDir, FileName);
        // If writing fails midway, the previous file stays whole.
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(Normalized(), Json));
        File.Move(p + ".tmp", p, overwrite: true);
    }

    public LimitList Clone() => JsonSerializer.Deserialize<LimitList>(JsonSerializer.Serialize(this, Json), Json)!;
}
