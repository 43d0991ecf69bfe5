using PelbeVan.App.ViewModels;
using PelbeVan.App.Views;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.Infrastructure;

/// <summary>A Windows restore point before network changes: made at once, or offered.</summary>
public static class RestorePointPrompt
{
    /// <summary>Creates a restore point; false when it failed and the change should stop.</summary>
    public static async Task<bool> AutoAsync(AppServices services, ShellViewModel shell)
    {
        var ok = false;
        await shell.RunBusyAsync(Text.Of("Sys.CreatingRestorePoint"), async () =>
        {
            var r = await Task.Run(() => services.Tweaks.CreateRestorePointAsync());
            ok = r.Success;
            shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
        });
        return ok;
    }

    /// <summary>
    /// Offers a restore point: confirm applies without one, the secondary button makes one first.
    /// False when the user cancelled (or the restore point failed).
    /// </summary>
    public static async Task<bool> ProposeAsync(AppServices services, ShellViewModel shell)
    {
        var choice = Dialogs.RecapChoice(new RecapContent(Loc.T("Sys.RecapTitle"), Loc.T("Sys.RecapIntro"),
            [new RecapSection(Loc.T("Sys.RecapBefore"), [Loc.T("Sys.RecapRestorePoint")])],
            Loc.T("Sys.RecapUndo"), Loc.T("Common.Apply"), Loc.T("Sys.RecapRestorePoint")));
        if (choice == 0)
        {
            shell.Status(Text.Of("Sys.RecapCancelled"));
            return false;
        }
        return choice == 1 || await AutoAsync(services, shell);
    }
}
