using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Models;

/// <summary>The display title of a journal entry, in the current language.
/// Titles are localized (Loc keys). The DNS and QoS entries keep their per-entry caption;
/// an off-journal entry reads "{0} restored" from the forward tweak's title.</summary>
public static class JournalTitles
{
    /// <summary>
    /// Branch order matters: each prefix-specific branch must run before the generic
    /// "Tweak.{id}.Title" lookup at the end, or those ids would fall through to their raw disk
    /// title.
    /// </summary>
    public static Text Of(JournalEntry e)
    {
        // DNS entries: persisted per-entry caption (card name), with a legacy "prefix: card" fallback.
        if (e.TweakId == "net.dns")
        {
            // Detail wins when present. Otherwise the text after the last colon is taken and
            // trimmed, so "Prefix: Home" gives "Home". A title without a colon is used whole.
            var card = e.Detail ?? (e.Title.Contains(':')
                ? e.Title.Substring(e.Title.LastIndexOf(':') + 1).Trim()
                : e.Title);
            return Text.Of("Dns.JournalTitle", card);
        }
        // A QoS entry shows its per-entry caption.
        if (e.TweakId.StartsWith("qos.", StringComparison.Ordinal))
            return Text.Of("Limit.JournalTitle", e.Detail ?? "?");
        // The Windows Update limiter entry.
        if (e.TweakId == "wu.limit")
            return Text.Of("WuLimit.JournalTitle");
        // The phone firewall entry.
        if (e.TweakId == "phone.firewall")
            return Text.Of("Phone.JournalTitle");
        // A per-entry restore; the name rides in Detail.
        if (e.TweakId.StartsWith("startup.", StringComparison.Ordinal))
            return Text.Of("Startup.JournalTitle", e.Detail ?? "?");
        // An off-journal entry ("{0} restored") reads its forward tweak's own title; an id
        // that no longer resolves a known Tweak.X.Title falls through to the raw caption below.
        if (e.TweakId.StartsWith("off.", StringComparison.Ordinal)
            && Loc.Resources.GetString("Tweak." + e.TweakId[4..] + ".Title",
                   System.Globalization.CultureInfo.InvariantCulture) is not null)
            return Text.Of("Tweak.OffJournalTitle", Text.Of("Tweak." + e.TweakId[4..] + ".Title"));
        // Checking the key in the invariant culture tests whether it exists in the neutral bundle,
        // whatever the active language. A missing translation therefore still resolves through the
        // key rather than dropping to the raw title.
        var key = "Tweak." + e.TweakId + ".Title";
        // A built-in tweak resolves to its localized title; a custom or imported tweak keeps
        // its captured title; a stale/unknown id echoes the raw disk value.
        return Loc.Resources.GetString(key, System.Globalization.CultureInfo.InvariantCulture) is null
            ? Text.Raw(e.Title)
            : Text.Of(key);
    }
}
