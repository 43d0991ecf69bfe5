/*
 * Loads a bundled JSON catalog of game config-file checks and validates each entry, rejecting the
 * whole catalog if any entry is bad. Each file's path pattern starts at a known user folder and
 * may hold one wildcard directory. The pattern is resolved to a real file, which is read with a
 * size cap and parsed as simple INI text into section|key lookups. Evaluate ties these together:
 * it filters files by game and checks by verification and GPU vendor, reads each file through a
 * caller-supplied function, and turns each recognised value into a checkup item marked to-do or
 * ok.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Games;

public sealed class GameConfigAdvice
{
    public const int SchemaVersion = 1;
    public const int MaxFileBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Ids are 1 to 40 characters: a lowercase letter or digit first, then lowercase letters,
    /// digits or hyphens.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.Compiled);
    /// <summary>
    /// These are the only accepted first path segments, and KnownFolder maps each one to a real
    /// folder.
    /// </summary>
    private static readonly string[] Roots = ["%LOCALAPPDATA%", "%APPDATA%", "%DOCUMENTS%"];
    private static readonly string[] Extensions = [".ini", ".cfg"];
    public string Version { get; }
    public IReadOnlyList<GameConfigFile> Files { get; }

    private GameConfigAdvice(string version, IReadOnlyList<GameConfigFile> files) { Version = version; Files = files; }

    public static GameConfigAdvice Builtin()
    {
        using Stream stream = typeof(GameConfigAdvice).Assembly.GetManifestResourceStream("PelbeVan.game-config-advice.json")
            ?? throw new InvalidOperationException("game-config-advice.json missing");
        using StreamReader reader = new(stream);
        // Throws instead of returning null, so a broken embedded catalog fails loudly rather than
        // yielding no advice.
        return Parse(reader.ReadToEnd()) ?? throw new InvalidOperationException("game-config-advice.json invalid");
    }

    public static GameConfigAdvice? Parse(string json)
    {
        // Missing required properties or wrong JSON value kinds throw, and the catch below turns
        // them into null, so one malformed entry discards everything.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = doc.RootElement;
            // Any other schema version is rejected outright rather than partly read.
            if (root.GetProperty("schemaVersion").GetInt32() != SchemaVersion) return null;
            List<GameConfigFile> files = [];
            foreach (JsonElement entry in root.GetProperty("files").EnumerateArray())
            {
                string game = entry.GetProperty("game").GetString() ?? "";
                string path = entry.GetProperty("path").GetString() ?? "";
                string source = entry.GetProperty("formatSource").GetString() ?? "";
                if (!IdPattern.IsMatch(game) || !PathAllowed(path)) return null;
                // The format source must be an https URL or exactly the observed marker.
                if (!source.StartsWith("https://") && source != "pelbevan:observed") return null;
                List<GameConfigCheck> checks = [];
                foreach (JsonElement c in entry.GetProperty("checks").EnumerateArray())
                {
                    string id = c.GetProperty("id").GetString() ?? "";
                    string section = c.GetProperty("section").GetString() ?? "";
                    string key = c.GetProperty("key").GetString() ?? "";
                    string csource = c.GetProperty("source").GetString() ?? "";
                    string? link = c.TryGetProperty("link", out JsonElement l) ? l.GetString() : null;
                    string? vendor = c.TryGetProperty("gpuVendor", out JsonElement v) ? v.GetString() : null;
                    int steps = c.GetProperty("steps").GetInt32();
                    CheckupImpact? impact = c.GetProperty("impact").GetString() switch
                    {
                        "high" => CheckupImpact.High,
                        "medium" => CheckupImpact.Medium,
                        "low" => CheckupImpact.Low,
                        _ => null
                    };
                    // The key must be 1 to 128 characters, but the section may be empty, which
                    // matches keys that ParseIni finds before any section header.
                    if (!IdPattern.IsMatch(id) || key.Length is 0 or > 128 || section.Length > 128 || impact is null) return null;
                    if (steps is < 1 or > 5 || !csource.StartsWith("https://")) return null;
                    if (link is not null && !link.StartsWith("https://") && !link.StartsWith("ms-settings:")) return null;
                    if (vendor is not null and not ("NVIDIA" or "AMD" or "Intel")) return null;
                    List<string> bad = Strings(c, "bad");
                    // A check with no bad values could never report to-do, so it invalidates the
                    // catalog, while an empty good list is allowed.
                    if (bad.Count == 0) return null;
                    checks.Add(new GameConfigCheck(id, section, key, bad, Strings(c, "good"), impact.Value, steps, vendor, csource, link, c.GetProperty("verified").GetBoolean()));
                }
                files.Add(new GameConfigFile(game, path, source, checks));
            }
            // Check ids must be unique across all files because they become item ids of the form
            // "game.<id>".
            if (files.SelectMany(f => f.Checks).Select(c => c.Id).Distinct().Count() != files.SelectMany(f => f.Checks).Count()) return null;
            return new GameConfigAdvice(root.GetProperty("version").GetString() ?? "", files);
        }
        catch { return null; }
    }

    private static List<string> Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out JsonElement a)) return [];
        // An absent property yields an empty list, and null or empty strings are dropped.
        return a.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
    }

    /// <summary>
    /// Example: "%LOCALAPPDATA%\Game\*\Saved\Engine.ini" passes, with five segments, a known root,
    /// one whole-segment star that isn't last, and an .ini ending, while "%APPDATA%\x.ini" fails
    /// with only two segments. Banning '/' and ':' rules out drive letters and other separators.
    /// </summary>
    public static bool PathAllowed(string path)
    {
        if (path.Length is 0 or > 260 || path.Contains('/') || path.Contains(':')) return false;
        string[] parts = path.Split('\\');
        if (parts.Length < 3 || !Roots.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) return false;
        // Empty, "." and ".." segments are refused so a pattern can't climb out of its root, and
        // '*' is accepted only as a whole segment.
        if (parts.Skip(1).Any(p => p.Length == 0 || p is "." or ".." || p.Contains('%') || p.Contains('?') || (p.Contains('*') && p != "*"))) return false;
        if (parts.Count(p => p == "*") > 1 || parts[^1] == "*") return false;
        return Extensions.Contains(Path.GetExtension(parts[^1]), StringComparer.OrdinalIgnoreCase);
    }

    public static string? KnownFolder(string token) => token.ToUpperInvariant() switch
    {
        "%LOCALAPPDATA%" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "%APPDATA%" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "%DOCUMENTS%" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        _ => null
    };

    /// <summary>
    /// The folder function lets callers supply their own roots in place of KnownFolder. Returns
    /// null for a disallowed pattern, an unknown root or a missing file.
    /// </summary>
    public static string? Resolve(string pattern, Func<string, string?>? folder = null)
    {
        if (!PathAllowed(pattern)) return null;
        string[] parts = pattern.Split('\\');
        string? root = (folder ?? KnownFolder)(parts[0]);
        if (string.IsNullOrEmpty(root)) return null;
        int star = Array.IndexOf(parts, "*");
        try
        {
            if (star < 0)
            {
                string file = Path.Combine([root, ..parts.Skip(1)]);
                return File.Exists(file) ? file : null;
            }
            // Only the segments between the root and the star form the parent, so with the star at
            // index 2 just parts[1] is used.
            string parent = Path.Combine([root, ..parts.Skip(1).Take(star - 1)]);
            if (!Directory.Exists(parent)) return null;
            // At most the first 64 subdirectories in enumeration order are examined; among those
            // holding the file, the most recently written copy wins.
            return Directory.EnumerateDirectories(parent).Take(64)
                .Select(d => Path.Combine([d, .. parts.Skip(star + 1)]))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    public static string? ReadText(GameConfigFile file, Func<string, string?>? folder = null)
    {
        string? path = Resolve(file.Path, folder);
        if (path is null) return null;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaxFileBytes) return null;
            using StreamReader reader = new(stream, System.Text.Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>
    /// Keys become lowercase "section|key", and TryAdd keeps the first occurrence of a duplicate.
    /// Example: "[Video]\r\nVSync = True" gives "video|vsync" mapped to "True", with Trim removing
    /// the carriage return.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseIni(string text)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        string section = "";
        foreach (string raw in text.Split('\n'))
        {
            // A byte-order mark is removed explicitly because Trim does not treat it as
            // whitespace.
            string line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
            int index = line.IndexOf('=');
            // Lines without '=' or with an empty name before it are skipped.
            if (index <= 0) continue;
            string key = (section + "|" + line[..index].Trim()).ToLowerInvariant();
            values.TryAdd(key, line[(index + 1)..].Trim());
        }
        return values;
    }

    /// <summary>
    /// A null game list means every game. Only verified checks whose vendor is unset or matches
    /// gpuVendor are used, and an exception from readText is treated as an unreadable file.
    /// </summary>
    public IReadOnlyList<CheckupItem> Evaluate(IEnumerable<string>? games, Func<GameConfigFile, string?> readText, string gpuVendor)
    {
        HashSet<string>? wanted = games?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<CheckupItem> items = [];
        foreach (GameConfigFile file in Files.Where(f => wanted is null || wanted.Contains(f.Game)))
        {
            List<GameConfigCheck> checks = file.Checks.Where(c => c.Verified && (c.GpuVendor is null || string.Equals(c.GpuVendor, gpuVendor, StringComparison.OrdinalIgnoreCase))).ToList();
            if (checks.Count == 0) continue;
            string? text;
            try { text = readText(file); }
            catch { text = null; }
            if (text is null) continue;
            IReadOnlyDictionary<string, string> ini = ParseIni(text);
            foreach (GameConfigCheck check in checks)
            {
                if (!ini.TryGetValue((check.Section + "|" + check.Key).ToLowerInvariant(), out string? current)) continue;
                bool bad = check.Bad.Contains(current, StringComparer.OrdinalIgnoreCase);
                bool good = !bad && check.Good.Contains(current, StringComparer.OrdinalIgnoreCase);
                // A missing key or a value in neither list produces no item, and a value in both
                // lists counts as bad.
                if (!bad && !good) continue;
                items.Add(new CheckupItem("game." + check.Id, CheckupArea.Game, check.Impact, bad ? CheckupState.ToDo : CheckupState.Ok,
                    Text.Of(check.TextKey + ".Title"), Text.Of(check.TextKey + (bad ? ".Detail" : ".Ok")),
                    bad ? Enumerable.Range(1, check.Steps).Select(n => Text.Of(check.TextKey + ".Step" + n)).ToList() : [],
                    check.Link, check.Source));
            }
        }
        return items;
    }
}
