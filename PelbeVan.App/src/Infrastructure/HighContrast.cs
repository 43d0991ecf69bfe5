using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// Adaptation aux « couleurs inversées » de Windows (HighContrast). La charte expose ses tons comme des brushes clés (Styles.xaml) ;
/// quand le système passe en haut contraste, on remplace chacun par la couleur système correspondante : aplats en WindowColor,
/// tracés en WindowTextColor, et le coral accent devient SystemColors.HighlightColor.
/// </summary>
public static class HighContrast
{
    /// <summary>
    /// Dictionary given to Attach; until then Apply without an argument changes nothing and returns
    /// 0.
    /// </summary>
    private static ResourceDictionary? _res;

    // Aplats (fonds, cartes, tons « soft ») → WindowColor ; tout ce qui se dessine par-dessus (texte, lignes, icônes,
    // statuts) → WindowTextColor ; accent → HighlightColor, et le texte sur accent → HighlightTextColor.
    private static IEnumerable<(string Key, Func<Color> Color)> Map()
    {
        // Aplats → fond système.
        foreach (var k in new[] { "BgBrush", "SidebarBrush", "SurfaceBrush", "CardBrush", "CardGradient", "HeroGradient",
                                  "WellBrush", "CardHoverBrush", "RaisedBrush", "PopupBrush",
                                  "GoodSoftBrush", "WarnSoftBrush", "BadSoftBrush", "IdleSoftBrush", "MutedSoftBrush",
                                  "TextSoftBrush", "AccentSoftBrush", "SelectedSoftBrush" })
            yield return (k, static () => SystemColors.WindowColor);
        // Dessin en surimpression (texte, lignes, icônes, puces) → WindowText, lisible sur tout aplat.
        foreach (var k in new[] { "TextBrush", "MutedBrush", "FaintBrush", "LineBrush", "LineStrongBrush", "LineHoverBrush",
                                  "GoodBrush", "WarnBrush", "BadBrush", "IdleBrush" })
            yield return (k, static () => SystemColors.WindowTextColor);
        // Le coral accent devient DÉLIBÉRÉMENT le HighlightColor, y compris la disparition des écarts rouge↔coral.
        foreach (var k in new[] { "AccentBrush", "AccentGradient", "SelectedBrush" })
            yield return (k, static () => SystemColors.HighlightColor);
        yield return ("OnAccentBrush", static () => SystemColors.HighlightTextColor);
    }

    public static void Attach(ResourceDictionary resources)
    {
        _res = resources;
        // The current state is applied at once, since the event only reports later changes.
        Apply(SystemParameters.HighContrast);
        // Le changement peut être signalé hors du thread UI : le gestionnaire repasse par le Dispatcher de l'application.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            // Other system parameters raise this event too; only the high-contrast flag triggers a
            // reapply. With Application.Current null, as during shutdown, the change is ignored.
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                Application.Current?.Dispatcher.Invoke(() => Apply(SystemParameters.HighContrast));
        };
    }

    // Une clé peut vivre dans un dictionnaire fusionné (MergedDictionaries) plutôt que dans les Resources de l'app :
    // Resources.Contains(key) y est false. Pour chaque clé on remonte donc la chaîne MergedDictionaries (l'OWNER) puis
    // les Resources de l'app, et on remplace la valeur dans ce propriétaire. En mode standard on ne RESTAURE QUE LES
    // CLÉS TOUCHÉES, chacune dans le dictionnaire qui la possédait, avec sa valeur d'origine.
    private static readonly Dictionary<string, (ResourceDictionary Owner, object Value)> Saved = [];

    private static ResourceDictionary? Owner(ResourceDictionary d, string key)
    {
        foreach (var p in d.MergedDictionaries.Reverse()) // dernier propriétaire gagnant, comme le dictionary merge
            if (Owner(p, key) is { } o) return o;
        // Null when no dictionary in the chain holds the key; such a key is skipped and not
        // counted.
        return d.Contains(key) ? d : null;
    }

    /// <summary>
    /// Returns how many keys were written; with no dictionary at all, 0.
    /// </summary>
    internal static int Apply(bool on, ResourceDictionary? resources = null)
    {
        var res = resources ?? _res;
        if (res is null) return 0;
        var touched = 0;
        // Each colour delegate is called at write time, so a change of high-contrast theme while
        // already on picks up the new system palette.
        foreach (var (key, color) in Map())
        {
            if (on)
            {
                // Repeated enables reuse the recorded owner, and only the first enable stores the
                // original value, so a later restore brings back the normal brush rather than an
                // earlier system colour.
                var owner = Saved.TryGetValue(key, out var prev) ? prev.Owner : Owner(res, key);
                if (owner is not null)
                {
                    if (!Saved.ContainsKey(key)) Saved[key] = (owner, owner[key]);
                    owner[key] = new SolidColorBrush(color());
                    touched++;
                }
            }
            else if (Saved.TryGetValue(key, out var s))
            {
                s.Owner[key] = s.Value; // la valeur d'origine de son propriétaire
                touched++;
            }
        }
        // Cleared after restoring, so the next enable looks up owners and originals afresh.
        if (!on) Saved.Clear();
        return touched; // clés réellement réécrites
    }
}
