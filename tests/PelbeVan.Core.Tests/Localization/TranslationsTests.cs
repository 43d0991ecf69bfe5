/*
 * Checks, for French and German, that every English resource key has a non-blank translation with
 * the same placeholders, that no extra keys exist, that most texts differ from English, and that
 * Loc.T returns the active language's text. The tests run in a non-parallel collection because
 * they change the one language Loc reads, and each puts the earlier language back.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tests.Localization;

/// <summary>Tests that switch Loc's language run alone: Loc.T and Text read the one shared culture.</summary>
[CollectionDefinition("Loc language", DisableParallelization = true)]
public class LocLanguageCollection;

[Collection("Loc language")]
public class TranslationsTests
{
    /// <summary>
    /// The whole item, format included, is compared, so "{0:N1}" against "{0}" counts as a
    /// difference.
    /// </summary>
    static readonly Regex Placeholder = new(@"(?<!\{)\{\d+(?:[,:][^}]*)?\}");

    /// <summary>
    /// With no parent fallback, a culture with no satellite gives an empty map instead of English.
    /// </summary>
    static Dictionary<string, string> Bundle(CultureInfo culture) =>
        Loc.Resources.GetResourceSet(culture, true, false)?.Cast<DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!) ?? [];

    /// <summary>
    /// The items are sorted, so word order may change but the set of items must match: "{1} of {0}"
    /// and "{0} von {1}" both give "{0} {1}".
    /// </summary>
    static string Placeholders(string value) =>
        string.Join(" ", Placeholder.Matches(value).Select(m => m.Value).Order(StringComparer.Ordinal));

    [Theory]
    [InlineData("fr")]
    [InlineData("de")]
    public void Every_english_key_is_translated_with_the_same_placeholders(string language)
    {
        var english = Bundle(CultureInfo.InvariantCulture);
        // Saved so the finally block can restore it even when an assert fails.
        var before = Loc.Language;
        try
        {
            Loc.SetLanguage(language);
            Assert.Equal(language, Loc.Language);
            // The satellite alone, without falling back to the English bundle.
            var bundle = Bundle(CultureInfo.GetCultureInfo(Loc.Language));
            var missing = english.Keys.Where(k => string.IsNullOrWhiteSpace(bundle.GetValueOrDefault(k))).Order().ToList();
            var placeholders = english.Where(e => bundle.ContainsKey(e.Key)
                    && Placeholders(e.Value) != Placeholders(bundle[e.Key]))
                .Select(e => e.Key).Order().ToList();
            // Counts values left identical to English. The test allows fewer than a tenth, so 1200
            // keys allow at most 119.
            var untranslated = english.Count(e => bundle.GetValueOrDefault(e.Key) == e.Value);
            Assert.True(missing.Count == 0, $"{missing.Count} keys missing in {language}: " + string.Join(", ", missing));
            Assert.True(placeholders.Count == 0, $"other placeholders in {language}: " + string.Join(", ", placeholders));
            Assert.Empty(bundle.Keys.Except(english.Keys));
            Assert.True(untranslated < english.Count / 10, $"{untranslated} {language} values are the English text");
            // Loc reads the active language's text, not the English one.
            Assert.All(english.Keys, k => Assert.Equal(bundle[k], Loc.T(k)));
        }
        finally
        {
            Loc.SetLanguage(before);
        }
    }
}
