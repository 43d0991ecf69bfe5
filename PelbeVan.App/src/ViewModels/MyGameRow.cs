using PelbeVan.Core.Localization;
using System.Windows.Media;

namespace PelbeVan.App.ViewModels;

/// <summary>One title on the Games panel's library: its header icon and where its boost setup stands.</summary>
/// <remarks><c>StateKey</c> says why it stands there, <c>StateText</c> is that word, already localised.</remarks>
public sealed record MyGameRow(string Name, ImageSource? Icon, string StateKey, string StateText)
{
    /// <summary>Whether the game's header icon could be read at all: files gone, missing from the list, the icon itself can be empty, so not a given.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>The game's name's first letter, capitalised: the stand-in shown in place of the icon.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpper(Loc.Culture) : "";

    /// <summary>The game's name next to the word for its boost setup's state.</summary>
    public string Title => Name + " · " + StateText;

    // so anything that shows the row as plain text gets its name
    // instead of the record's member listing
    public override string ToString() => Name;
}
