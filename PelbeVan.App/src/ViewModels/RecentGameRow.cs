using PelbeVan.Core.Localization;
using System.Windows.Media;

namespace PelbeVan.App.ViewModels;

/// <summary>One past session, built on the Home panel's <c>RecentGames</c> from the session history.</summary>
public sealed record RecentGameRow(
    int Index,
    string Game,
    ImageSource? Icon,
    string When,
    string Badge,
    string BadgeKey,
    string Ping,
    string BadgeTip = "") // reason for the badge
{
    /// <summary>Whether the game's header icon could be read at all: files gone, missing from the list, the icon itself can be empty, so not a given.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>The game's name's first letter, capitalised: the stand-in shown in place of the icon.</summary>
    public string Initial => Game.Length > 0 ? Game[..1].ToUpper(Loc.Culture) : "";

    /// <summary>
    /// An empty Badge counts as no badge. Summary then drops the whole badge part, so a BadgeTip
    /// given without a Badge never appears there.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>When · ping · badge with its reason, on one dot-separated line, leaving out empty parts.</summary>
    public string Summary => string.Join(" · ", new[] { When, Ping, HasBadge ? Badge + " : " + BadgeTip : "" }
        .Where(s => s.Length > 0));
}
