using System.Text.Json;
using System.Text.Json.Nodes;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Configuration;

/// <summary>
/// The machine-wide settings: the app's embedded defaults (<c>PelbeVan.settings.json</c>) with
/// the data folder's <see cref="DataMigration.SettingsFileName"/> merged over them. Keys are
/// camelCase top-level JSON properties, matched case-insensitively; a key that is absent or of
/// the wrong type reads as its default.
/// </summary>
public sealed class PelbeVanSettings
{
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonDocumentOptions DocOptions =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private readonly JsonObject _json;

    public PelbeVanSettings() : this(new JsonObject(NodeOptions)) { }

    private PelbeVanSettings(JsonObject json) => _json = json;

    /// <summary>The UI language code (<c>language</c>).</summary>
    public string Language => Str("language") ?? Loc.DefaultLanguage;

    /// <summary>The speed-test disclosure was acknowledged once for the machine (<c>speedTestConsent</c>).</summary>
    public bool SpeedTestConsent => Bool("speedTestConsent", false);

    /// <summary>Check for a new version and a new game list at start (<c>checkUpdates</c>).</summary>
    public bool CheckUpdatesAtStartup => Bool("checkUpdates", true);

    /// <summary>The release feed (<c>updateFeedUrl</c>); only an https address is used.</summary>
    public string? UpdateFeedUrl => Str("updateFeedUrl");

    /// <summary>The hosts downloads may come from (<c>updateHosts</c>).</summary>
    public string[]? UpdateHosts => Strings("updateHosts");

    /// <summary>Which speed test runs (<c>speedTestProvider</c>): "mlab" (ndt7), "cloudflare" or
    /// "librespeed".</summary>
    public string? SpeedTestProvider => Str("speedTestProvider");

    /// <summary>The LibreSpeed server root (<c>speedTestServerUrl</c>).</summary>
    public string? SpeedTestServerUrl => Str("speedTestServerUrl");

    /// <summary>The ndt7 locate service (<c>speedTestLocateUrl</c>); null = the built-in one.</summary>
    public string? SpeedTestLocateUrl => Str("speedTestLocateUrl");

    /// <summary>Account sign-up page (<c>signupUrl</c>, may hold <c>{lang}</c>).</summary>
    public Uri? SignupUriFor(string lang) => LinkFor("signupUrl", lang);

    /// <summary>Hardware-reset request page (<c>hwidResetUrl</c>, may hold <c>{lang}</c>).</summary>
    public Uri? HwidResetUriFor(string lang) => LinkFor("hwidResetUrl", lang);

    /// <summary>Licence purchase page (<c>licenseUrl</c>, may hold <c>{lang}</c>).</summary>
    public Uri? LicenseUriFor(string lang) => LinkFor("licenseUrl", lang);

    /// <summary>Null when the text is not JSON or not an object.</summary>
    public static PelbeVanSettings? Parse(string json)
    {
        try { return JsonNode.Parse(json, NodeOptions, DocOptions) is JsonObject o ? new PelbeVanSettings(o) : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>A copy of these settings with every key <paramref name="other"/> holds put over them.</summary>
    public PelbeVanSettings MergedWith(PelbeVanSettings? other)
    {
        var merged = (JsonObject)_json.DeepClone();
        if (other is not null)
            foreach (var (key, value) in other._json)
                merged[key] = value?.DeepClone();
        return new PelbeVanSettings(merged);
    }

    /// <summary>
    /// Writes one top-level key into the data folder's settings file, keeping the other keys. The
    /// file is read under its new or legacy name and always written under the new one, through
    /// <see cref="Services.DurableFile"/>. An unreadable file is replaced: it was not read at start either.
    /// </summary>
    public static void SaveSetting(string dataDir, string key, JsonNode? value)
    {
        var existing = DataMigration.FindSettingsFile(dataDir);
        var json = (existing is null ? null : Parse(File.ReadAllText(existing)))?._json ?? new JsonObject(NodeOptions);
        json[key] = value?.DeepClone();
        Services.DurableFile.WriteAllText(Path.Combine(dataDir, DataMigration.SettingsFileName),
            json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void SaveLanguage(string dataDir, string lang) =>
        SaveSetting(dataDir, "language", JsonValue.Create(lang));

    /// <summary>The address when it is absolute https, else null.</summary>
    public static Uri? HttpsOrNull(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>Puts the language code where the address says <c>{lang}</c>.</summary>
    public static string WithLanguage(string url, string lang) => url.Replace("{lang}", lang);

    private Uri? LinkFor(string key, string lang) =>
        Str(key) is { } url ? HttpsOrNull(WithLanguage(url, lang)) : null;

    private string? Str(string key) =>
        _json[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    private bool Bool(string key, bool fallback) =>
        _json[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    private string[]? Strings(string key) =>
        _json[key] is JsonArray a
            ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
               .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToArray()
            : null;
}
