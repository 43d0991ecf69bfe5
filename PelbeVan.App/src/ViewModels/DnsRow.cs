namespace PelbeVan.App.ViewModels;

/// <summary>
/// Ligne visuelle d'une carte serveur DNS : identité, résultat (en <i>texte</i> directement
/// affichable), ratio de la barre, et indicateurs « meilleur » et « utilisable ».
/// </summary>
public sealed record DnsRow(
    string Name,
    string Address,
    string Text,
    double BarRatio,
    bool IsBest,
    bool Usable);
