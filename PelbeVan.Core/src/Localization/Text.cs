using System.Globalization;

namespace PelbeVan.Core.Localization;

/// <summary>
/// A displayable string that is not yet resolved: a key plus (optionally) arguments,
/// or a raw, untranslated string such as a device label. Resolved only at the render
/// boundary, against one culture (<see cref="Loc.Get"/>).
///
/// Nested <see cref="Text"/> arguments resolve first and enter the outer format as
/// ordinary strings, so the same number is rendered with the culture of every level it
/// passes through. Non-<see cref="Text"/> arguments are passed on unchanged, so callers
/// keep controlling their own formatting (<c>x.ToString("F1")</c>, numbers, dates).
/// A broken placeholder comes out as the pattern itself rather than as an exception.
/// </summary>
public sealed class Text
{
    /// <summary>
    /// Raw, so IsEmpty is true for it; a keyed Text never reports empty, even if its translation is
    /// blank.
    /// </summary>
    public static Text Empty { get; } = Raw("");

    readonly string _raw;
    readonly object[] _args;

    Text(string key, object[] args, string raw)
    {
        Key = key;
        _args = args;
        _raw = raw;
    }

    /// <summary>The translation key. Empty for <see cref="Raw"/>.</summary>
    public string Key { get; }

    public IReadOnlyList<object> Args => _args;

    /// <summary>A key with its placeholder values, in placeholder order.</summary>
    public static Text Of(string key, params object?[] args) =>
        new(key, args ?? Array.Empty<object?>(), null!);

    /// <summary>
    /// A literal string that must never be translated: user-chosen names, device and
    /// adapter labels, paths, product names. Embedded inside an otherwise translated
    /// sentence, it is substituted verbatim.
    /// </summary>
    public static Text Raw(string value) => new("", Array.Empty<object?>(), value ?? "");

    public bool IsEmpty => _raw is { Length: 0 };

    public string ToString(CultureInfo culture)
    {
        // A non-null raw string marks a Raw text; it is returned as is and never looked up or
        // formatted.
        if (_raw != null) return _raw;

        var pattern = Loc.Get(Key, culture);
        // With no arguments the pattern skips string.Format, so doubled braces in it are shown
        // doubled rather than unescaped.
        if (_args.Length == 0) return pattern;

        // Resolve nested Text under the same culture so both sides agree on digits and
        // punctuation; everything else is passed through for the pattern to decide.
        var args = _args.Select(a => a is Text t ? (object)t.ToString(culture) : a).ToArray();
        try
        {
            return string.Format(culture, pattern, args);
        }
        catch (FormatException)
        {
            // A translated pattern with a placeholder it was never given is a display
            // defect, not a reason to fail.
            return pattern;
        }
    }

    /// <summary>
    /// Resolves against Loc.Culture; pass a culture explicitly when the output must not depend on
    /// it.
    /// </summary>
    public override string ToString() => ToString(Loc.Culture);
}
