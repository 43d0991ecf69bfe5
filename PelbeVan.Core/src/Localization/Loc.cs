using System.Globalization;
using System.Resources;

namespace PelbeVan.Core.Localization;

/// <summary>The localization layer. One .NET resource bundle, <c>Strings.resx</c>
/// (English = the default/neutral culture) plus per-language overlays, holds every UI string
/// and every log/result message.</summary>
public static class Loc
{
    /// <summary>The default language code (English).</summary>
    public const string DefaultLanguage = "en";

    // La culture courante au démarrage : si sa langue est celle demandée, elle est reprise telle quelle.
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentCulture;

    /// <summary>The resource manager over the flat string bundle + the per-language overlays.</summary>
    public static ResourceManager Resources { get; } =
        new("PelbeVan.Core.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>The supported language codes, in picker order — single source of truth.</summary>
    public static IReadOnlyList<string> Languages { get; } = ["en", "fr", "de"];

    /// <summary>
    /// Static initializers run in textual order. SystemCulture is declared above this field, so it
    /// is already set when CultureFor reads it here. Moving this field above it would make that
    /// read see null.
    /// </summary>
    private static CultureInfo _culture = CultureFor(DefaultLanguage);

    /// <summary>The active culture.</summary>
    public static CultureInfo Culture => _culture;

    /// <summary>The active language code.</summary>
    public static string Language => _culture.TwoLetterISOLanguageName;

    /// <summary>Fired after the language changes; listeners must marshal to the UI thread themselves.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Lenient normalization of a user-supplied code (any case, an optional
    /// <c>fr-FR</c> form): trimmed, lowercased, truncated to the two-letter part; an
    /// unsupported code falls back to <see cref="DefaultLanguage"/>.</summary>
    public static string Normalize(string? language)
    {
        // A null or blank code becomes "", which is not in Languages and so yields "en". For
        // example, " FR-ca " gives "fr".
        var code = (language ?? "").Trim().ToLowerInvariant();
        // Any longer input is cut to two letters, so "french" gives "fr" and "english" gives "en".
        if (code.Length > 2) code = code[..2];
        return Languages.Contains(code) ? code : DefaultLanguage;
    }

    /// <summary>Switches the active culture and fires <see cref="LanguageChanged"/>; a
    /// no-op (event NOT fired) when the culture is already active, so callers can
    /// rebind unconditionally without a feedback loop.</summary>
    public static void SetLanguage(string? language)
    {
        var culture = CultureFor(Normalize(language));
        // Choosing the same language again resolves to the same culture name, so the event is not
        // raised.
        if (culture.Name == _culture.Name) return;
        _culture = culture;
        LanguageChanged?.Invoke();
    }

    // Si la culture du système (non neutre) parle la langue demandée, elle est gardée
    // (fr-CA, de-CH, ... conservent leur région) ; sinon fr-FR, de-DE ou en-US.
    private static CultureInfo CultureFor(string language)
    {
        // A neutral system culture such as plain "fr" is skipped, because it carries no region for
        // formatting. A fixed regional default is used instead.
        if (SystemCulture.TwoLetterISOLanguageName == language && !SystemCulture.IsNeutralCulture)
            return SystemCulture;
        // Any code other than fr or de, English included, maps to en-US.
        return CultureInfo.GetCultureInfo(language == "fr" ? "fr-FR"
            : language == "de" ? "de-DE" : "en-US");
    }

    /// <summary>Translates a resource key in the active culture (falls back to the key itself if missing).</summary>
    public static string T(string key) => Get(key, _culture);

    /// <summary>Translates a format key and applies its positional arguments.
    /// Argument tokens are {0},{1},...</summary>
    public static string F(string key, params object[] args)
        => Text.Of(key, args).ToString();

    /// <summary>Translates a key in an explicit culture; falls back to the key itself if missing.</summary>
    public static string Get(string key, CultureInfo culture) => Resources.GetString(key, culture) ?? key;
}
