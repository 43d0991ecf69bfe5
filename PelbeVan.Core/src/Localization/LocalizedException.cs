using System.Globalization;

namespace PelbeVan.Core.Localization;

/// <summary>
/// An exception whose message is a <see cref="Text"/>. Core raises these instead of
/// building English sentences, so callers can keep branching on <see cref="Text.Key"/>
/// and the message is translated only where it is finally shown.
/// </summary>
public class LocalizedException : InvalidOperationException
{
    public Text Text { get; }

    /// <summary>
    /// The base Message is resolved once under the invariant culture, whatever the user's language;
    /// only Text is meant for display.
    /// </summary>
    public LocalizedException(Text text, Exception? inner = null)
        : base(text.ToString(CultureInfo.InvariantCulture), inner) => Text = text;
}

public static class TextExtensions
{
    /// <summary>
    /// The localized text of an exception: its own text when it has one, otherwise the
    /// raw message (runtime exceptions such as OperationCanceledException are not ours
    /// to translate).
    /// </summary>
    public static Text ToText(this Exception ex) =>
        ex is LocalizedException l ? l.Text : Text.Raw(ex.Message);
}
