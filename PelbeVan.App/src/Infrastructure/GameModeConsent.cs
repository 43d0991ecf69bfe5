using System.Collections.Generic;
using System.Linq;
using PelbeVan.App;
using PelbeVan.App.Views;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.Infrastructure;

/// <summary>Parcours de consentement du mode jeu : recap explicite puis enregistrement horodaté (art. 11 RGPD).</summary>
public static class GameModeConsent
{
    /// <summary>Recap clair puis enregistrement horodaté du consentement (art. 11 RGPD). true = consentement donné.</summary>
    public static bool EnablePc(AppServices s)
    {
        // Activation du profil jeu = LA décision unique : activer le profil suffit pour aussi mettre en place les
        // leviers PC — plus de deuxième activation à faire. Les leviers restent traçablement consentis dans la foulée.
        if (!s.GameSettings.ProfileEnabled) return EnableProfile(s);
        // With the profile already on, only the PC levers are asked for; the Net lever keeps its
        // own state.
        return EnablePcLevers(s);
    }

    /// <summary>Levier Réseau du mode jeu : active le profil (qui pose aussi ce levier) s'il ne l'est pas, sinon pose le levier seul.</summary>
    public static bool EnableNet(AppServices s)
    {
        if (!s.GameSettings.ProfileEnabled) return EnableProfile(s);
        return EnableNetLevers(s);
    }

    /// <summary>Activation du profil mode jeu ET des leviers PC + Réseau, recap explicite unique : activer le mode jeu pose les deux leviers du même geste.</summary>
    private static bool EnableProfile(AppServices s)
    {
        // Work on a clone so a refused recap leaves the live settings untouched; nothing is saved
        // before confirmation.
        var d = s.GameSettings.Clone();
        var rows = new List<string>
        {
            Loc.T("Games.Recap1"),
            Loc.T("Games.Recap2"),
            Loc.T("Games.RecapFrames"),
            Loc.T("Games.RecapLevers"),
            Loc.T("Games.RecapNetLevers"),
        };
        // Only enabled limits are listed; with none, the recap states there is no limit instead of
        // showing an empty list.
        var limits = d.LimitDuringGame.Where(l => l.Enabled).ToList();
        rows.Add(limits.Count == 0
            ? Loc.T("Games.RecapNoLimit")
            : Loc.F("Games.RecapLimits", string.Join(", ", limits.Select(l => $"{l.Exe} ({LimitRate.Of(l.EffectiveBps)})"))));
        rows.Add(Loc.T("Games.Recap5"));
        var recap = new RecapContent(Loc.T("Games.ConfirmTitle"), Loc.T("Games.ConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"), rows)], Loc.T("Games.ConfirmNote"), Loc.T("Games.Enable"));
        if (!Dialogs.Recap(recap)) return false;
        // One instant for every timestamp, so the levers' consents match the profile's when given
        // in the same gesture.
        var now = System.DateTime.UtcNow;
        d.ProfileEnabled = true;
        d.ConsentUtc ??= now; // horodatage FIGÉ au premier consentement, comme les autres consentements
        d.PcLevers = true;
        // Unlike ConsentUtc, the lever timestamps are overwritten on every new consent.
        d.LeversConsentUtc = now;
        // Same version as EnablePcLevers writes; both paths must stay in step.
        d.LeversConsentVersion = GameSettings.CurrentLeversConsent;
        d.NetLevers = true;
        d.NetLeversConsentUtc = now;
        s.SaveGameSettings(d);
        return true;
    }

    /// <summary>Pose (consentement horodaté) les leviers PC après un recap explicite — no-op si déjà posés, annulé si l'utilisateur refuse.</summary>
    private static bool EnablePcLevers(AppServices s)
    {
        // Already set: no dialog and no new timestamp, so the recorded consent stays as it was.
        if (s.GameSettings.PcLevers) return true;
        var recap = new RecapContent(Loc.T("Games.LeversConfirmTitle"), Loc.T("Games.LeversConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"), [Loc.T("Games.RecapLevers")])], Loc.T("Games.ConfirmNote"), Loc.T("Common.Apply"));
        if (!Dialogs.Recap(recap)) return false;
        // Cloned after the dialog so the saved copy reflects the settings as they stand at
        // confirmation.
        var d = s.GameSettings.Clone();
        d.PcLevers = true;
        d.LeversConsentUtc = System.DateTime.UtcNow; // horodatage du consentement — preuve d'origine art. 11
        d.LeversConsentVersion = GameSettings.CurrentLeversConsent;
        s.SaveGameSettings(d);
        return true;
    }

    /// <summary>Pose (consentement horodaté) le levier Réseau après un recap explicite — no-op si déjà posé, annulé si refusé.</summary>
    private static bool EnableNetLevers(AppServices s)
    {
        // Same rule as the PC levers: already set returns true with no dialog.
        if (s.GameSettings.NetLevers) return true;
        var recap = new RecapContent(Loc.T("Games.NetLeversConfirmTitle"), Loc.T("Games.NetLeversConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"), [Loc.T("Games.RecapNetLevers")])], Loc.T("Games.ConfirmNote"), Loc.T("Common.Apply"));
        if (!Dialogs.Recap(recap)) return false;
        var d = s.GameSettings.Clone();
        d.NetLevers = true;
        d.NetLeversConsentUtc = System.DateTime.UtcNow; // horodatage du consentement
        s.SaveGameSettings(d);
        return true;
    }
}
