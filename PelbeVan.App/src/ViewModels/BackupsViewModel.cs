/*
 * Lists the journal's backups newest first and runs a single restore or a restore of everything
 * through the shell's busy wrapper. OnShownAsync rebuilds the rows from the journal and runs again
 * on every shell state change and language switch. Each restore ends with SetReport, which fills
 * the report, and then NotifyChanged. Restores with network-adapter undo steps ask for
 * confirmation first, and a single one is refused while a game is running.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.App.ViewModels;

public sealed class BackupsViewModel : ObservableObject, IPage
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;

    public ObservableCollection<BackupRow> Rows { get; } = new();

    // The report from the last restore that ran, so the page shows what each
    // setting did.
    public ObservableCollection<Text> Report { get; } = new();
    /// <summary>
    /// Kept as Text, not a string, so ReportTitle resolves it in the current language on each read.
    /// </summary>
    private Text _reportTitle = Text.Empty;

    protected override void OnLanguageChanged()
    {
        // The rebuild finishes synchronously, so the rows already hold text in the new language
        // before the base notification runs.
        OnShownAsync();   // rebuilds rows from the key, not translated text

        // The report is poured through again so its rows are shown anew,
        // and each one is a Text still, so a later switch reaches it too.
        var same = Report.ToList();
        Report.Clear();
        foreach (var message in same)
        {
            Report.Add(message);
        }

        base.OnLanguageChanged();
    }
    public string ReportTitle => _reportTitle.ToString();
    public bool HasReport => Report.Count > 0;

    private void SetReport(OperationResult r)
    {
        Report.Clear();
        foreach (var m in r.Messages) Report.Add(m);
        // The time is formatted once, as a long time in the current culture, and fixed into the
        // title's arguments.
        _reportTitle = Text.Of(r.Success ? "Backups.ReportOk" : "Backups.ReportPartial", DateTime.Now.ToString("T", Loc.Culture));
        OnPropertyChanged(nameof(ReportTitle));
        OnPropertyChanged(nameof(HasReport));
    }
    public bool IsEmpty => Rows.Count == 0;
    public string CountText => Rows.Count == 0 ? Loc.T("Backups.EmptyTitle")
        : Rows.Count == 1 ? Loc.T("Backups.CountOne") : Loc.F("Backups.CountMany", Rows.Count);
    public string CountKey => "Idle";
    public string JournalPath => _s.Journal.FilePath;

    public AsyncRelayCommand RestoreOneCommand { get; }
    public AsyncRelayCommand RestoreAllCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public BackupsViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;
        RestoreOneCommand = new AsyncRelayCommand(p => RestoreOneAsync(p as BackupRow), p => p is BackupRow && _shell.IsAdmin);
        RestoreAllCommand = new AsyncRelayCommand(RestoreAllAsync, () => Rows.Count > 0 && _shell.IsAdmin);
        OpenFolderCommand = new RelayCommand(OpenFolder);
        // Rows are rebuilt whenever the shell's state changes, for example after a restore.
        _shell.StateChanged += () => OnShownAsync();
    }

    public Task OnShownAsync()
    {
        Rows.Clear();
        // Newest first. A row's Detail gives the local apply time in the "f" format plus a value
        // count: 0 or 1 undo steps use the singular phrase, and 3 passes 3 to the plural phrase.
        foreach (var e in _s.Journal.Entries.OrderByDescending(e => e.AppliedUtc))
        {
            var n = e.Undo.Count;
            var title = JournalTitles.Of(e);
            Rows.Add(new BackupRow(e.TweakId, title, title.ToString(),
                Loc.F("Backups.Row", e.AppliedUtc.ToLocalTime().ToString("f", Loc.Culture), n <= 1 ? Text.Of("Backups.OneValue") : Text.Of("Backups.ManyValues", n))));
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(CountKey));
        // Re-evaluates the commands' CanExecute, since RestoreAll depends on Rows.Count.
        CommandManager.InvalidateRequerySuggested();
        return Task.CompletedTask;
    }

    private async Task RestoreOneAsync(BackupRow? row)
    {
        if (row is null) return;

        // A restore that can sever the line this app is talking on.
        if (CutsConnection(row.TweakId))
        {
            // While a game is running, this is refused outright rather than offered as a
            // confirmation.
            if (GameHost.Instance?.InGame is not null)
            {
                _shell.Status(Text.Of("Net.NicInGame"));
                return;
            }
            if (!Dialogs.Confirm(Loc.T("Net.NicCutConfirm"), "PelbeVan")) return;
        }

        await _shell.RunBusyAsync(Text.Of("Restore.Progress", row.TitleText), async () =>
        {
            OperationResult r;
            // The DNS entry is reverted by the DNS service; every other id goes through the tweak
            // service.
            if (row.TweakId == "net.dns")
                r = await Task.Run(() => _s.Dns.RevertAsync());
            else
                r = await Task.Run(() => _s.Tweaks.RevertAsync(row.TweakId));
            _shell.Status(r.Messages.FirstOrDefault() ?? Text.Empty);
            // Added after the status line is set, so the phone note shows only in the report.
            if (row.TweakId == "phone.firewall" && _s.TurnPhoneOffAfterRestore())
                r = r with { Messages = [.. r.Messages, Text.Of("Phone.Disabled")] };
            SetReport(r);
            _shell.NotifyChanged();
        });
    }

    private async Task RestoreAllAsync()
    {
        // Every entry is checked first, so the single confirmation can carry the extra connection
        // warning.
        var breaksConnection = _s.Journal.Entries.Any(e => CutsConnection(e.TweakId));
        if (!Dialogs.Confirm(Loc.T("Backups.ConfirmAll") + (breaksConnection ? "\n\n" + Loc.T("Backups.ConfirmAllNic") : ""), "PelbeVan")) return;
        await _shell.RunBusyAsync(Text.Of("Backups.RestoringAll"), async () =>
        {
            var host = GameHost.Instance;
            // The game host is suspended before anything is reverted.
            if (host is not null) await host.SuspendForThisGameAsync();

            // Created on the calling thread, so progress from the background revert is posted back
            // there.
            var progress = new Progress<Text>(_shell.Status);
            var r = await Task.Run(() => _s.Tweaks.RevertAllAsync(progress));
            await Task.Run(() => _s.RestoreGameSessionAsync(true));
            _shell.Status(r.Success ? Text.Of("Backups.AllRestored") : r.Messages.FirstOrDefault() ?? Text.Of("Backups.Partial"));
            if (_s.TurnPhoneOffAfterRestore())
                r = r with { Messages = [.. r.Messages, Text.Of("Phone.Disabled")] };
            SetReport(r);
            _shell.NotifyChanged();
        });
    }

    // Only for the rows that would sever the connection this app is answering on.
    private bool CutsConnection(string tweakId)
    {
        var entry = _s.Journal.Get(tweakId);
        // A missing entry counts as harmless; only the "nicprop" and "nicbind" undo kinds count.
        return entry is not null && entry.Undo.Any(u => u.Kind is "nicprop" or "nicbind");
    }

    private void OpenFolder()
    {
        // "/select" opens Explorer with the journal file highlighted; any failure is ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_s.Journal.FilePath}\"") { UseShellExecute = true }); }
        catch { /* nothing to select yet */ }
    }
}
