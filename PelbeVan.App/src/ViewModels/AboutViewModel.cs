/*
 * Backs the About screen: it formats system facts from ISystemFacts into display rows, opens the
 * site, support and privacy pages, writes a diagnostic report to a file the user picks, and runs
 * the update check and install. The update flow keeps its state in _checking, _downloading and
 * _available; CheckForUpdatesAsync fills _available, and InstallCommand can run only once that is
 * non-null and neither operation is active. InstallAsync asks for confirmation, downloads off the
 * UI thread, verifies the file's SHA-256 hash, then starts the installer and shuts the application
 * down. When LaunchOverride is set, it receives link URIs and installer paths instead of any
 * process being started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.Views;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Updates;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// "About" screen: the recognised system, principles, openable links, diagnostics export and the update flow.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    private readonly AppServices _s;
    private readonly ShellViewModel? _shell;
    private readonly ISystemFacts _facts;
    /// <summary>
    /// _checking and _downloading drive CanExecute of both update commands; change them only
    /// through IsCheckingUpdate and IsDownloading so that Requery runs.
    /// </summary>
    private bool _checking, _downloading, _showNotices;
    private double _downloadProgress;
    /// <summary>
    /// The last check's result; null means no known update, which hides the update details and
    /// disables InstallCommand.
    /// </summary>
    private UpdateInfo? _available;
    private bool _checkAtStartup;
    private Text _updateStatus = Text.Empty;

    /// <summary>Overrides opening links and launching the installer in tests (so nothing actually starts).</summary>
    internal static Action<string>? LaunchOverride;

    public AboutViewModel(AppServices s, ShellViewModel? shell = null)
    {
        _s = s;
        _shell = shell;
        _facts = s.Facts;
        _checkAtStartup = s.Settings.CheckUpdatesAtStartup;

        // Both update commands are disabled while a check or a download is running, so the UI
        // cannot start the two at once.
        CheckUpdatesCommand = new AsyncRelayCommand(() => CheckForUpdatesAsync(silent: false),
            () => !_checking && !_downloading);
        InstallCommand = new AsyncRelayCommand(InstallAsync,
            () => _available is not null && !_downloading && !_checking);
        ExportDiagnosticCommand = new RelayCommand(ExportDiagnostic);
        OpenSiteCommand = new RelayCommand(() => Open("https://www.product-site.example/{lang}/"));
        OpenSupportCommand = new RelayCommand(() => Open("https://www.product-site.example/{lang}/support"));
        OpenPrivacyCommand = new RelayCommand(() => Open("https://www.product-site.example/{lang}/privacy"));
        ToggleNoticesCommand = new RelayCommand(() => ShowNotices = !ShowNotices);
    }

    public string VersionText => Loc.F("Shell.Version", UpdateService.CurrentVersion.ToString(3));

    /// <summary>System facts shown in "About".</summary>
    public IReadOnlyList<InfoRow> Rows =>
    [
        new(Loc.T("About.System"), Loc.F("About.SystemValue", _facts.WindowsName, _facts.WindowsBuild)),
        new(Loc.T("About.Cpu"), Loc.F("About.CpuValue",
            string.IsNullOrWhiteSpace(_facts.CpuName) ? "—" : _facts.CpuName, _facts.LogicalCores)),
        new(Loc.T("About.Memory"), Loc.F("About.MemoryValue", _facts.TotalRamBytes / 1024.0 / 1024 / 1024)),
        new(Loc.T("About.Gpu"), string.IsNullOrWhiteSpace(_facts.GpuName) ? "—" : _facts.GpuName),
        new(Loc.T("About.Rights"), Loc.T(_facts.IsAdministrator ? "About.Admin" : "About.Standard")),
    ];

    public IReadOnlyList<string> Principles =>
    [
        Loc.T("About.Principle1"), Loc.T("About.Principle2"), Loc.T("About.Principle3"),
        Loc.T("About.Principle4"), Loc.T("About.Principle5"),
    ];

    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }

    private void Open(string url)
    {
        bool opened;
        // WebLink lets a launch failure through; here it counts as "browser failed".
        try
        {
        // The URL first gets the current language through PelbeVanSettings.WithLanguage; the
        // delegate is the launcher that TryOpen calls with the resulting URI.
        opened = WebLink.TryOpen(PelbeVanSettings.WithLanguage(url, Loc.Language), uri =>
        {
            if (LaunchOverride is { } hook) { hook(uri.AbsoluteUri); return; }
            // The absolute URI is quoted and passed as the argument to explorer.exe, without shell
            // execution.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri.AbsoluteUri + "\"")
            { UseShellExecute = false });
        });
        }
        catch (Exception ex) { App.LogError(ex); opened = false; }
        // A launch exception has already been logged and turned into opened = false, so the user
        // sees the browser-failed message instead of a crash.
        _shell?.Status(Text.Of(opened ? "About.LinkOpened" : "Link.BrowserFailed"));
    }

    // ---------- the update flow ----------
    public AsyncRelayCommand CheckUpdatesCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }

    public bool CheckAtStartup
    {
        get => _checkAtStartup;
        set
        {
            // Set returns false for an unchanged value, so the setting is written only on a real
            // change, stored under "checkUpdates" as a JSON boolean.
            if (!Set(ref _checkAtStartup, value)) return;
            _s.SaveSetting("checkUpdates", System.Text.Json.Nodes.JsonValue.Create(value));
        }
    }

    public bool IsCheckingUpdate
    {
        get => _checking;
        // Requery makes WPF re-evaluate CanExecute at once, so the buttons follow the flag without
        // waiting for other input.
        private set { if (Set(ref _checking, value)) Requery(); }
    }

    public bool IsDownloading
    {
        get => _downloading;
        private set { if (Set(ref _downloading, value)) Requery(); }
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => Set(ref _downloadProgress, value);
    }

    public string UpdateStatusText => _updateStatus.ToString();
    public bool HasUpdateStatus => !_updateStatus.IsEmpty;

    public bool HasUpdate => _available is not null;
    public UpdateInfo? Available => _available;

    public string UpdateTitle => _available is null ? "" : Loc.F("Update.Available", _available.Version.ToString(3), _available.Date);
    public IReadOnlyList<string> UpdateNotes => _available?.Notes ?? [];
    /// <summary>
    /// Converts bytes to MiB: a Size of 52428800 gives 50 before Loc.F formats it.
    /// </summary>
    public string UpdateSizeText => _available is null ? "" : Loc.F("Update.Size", _available.Size / 1024.0 / 1024);

    private static void Requery() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    private void SetUpdateStatus(Text t)
    {
        // Both properties derive from _updateStatus, so both are announced on every change.
        _updateStatus = t;
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(HasUpdateStatus));
    }

    /// <summary>Checks for an update. The silent variant reports neither progress nor errors;
    /// only a manual check shows the cause of a failure.</summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(bool silent)
    {
        IsCheckingUpdate = true;
        if (!silent) SetUpdateStatus(Text.Of("Update.Checking"));
        try
        {
            // Task.Run keeps the check off the UI thread; the await resumes on the caller's
            // context, so the notifications below are raised there.
            UpdateInfo? info = await Task.Run(() => _s.Updates.CheckAsync(Loc.Language));
            _available = info;
            // Every property derived from _available is announced again, including when the new
            // result is null.
            foreach (string p in new[] { nameof(HasUpdate), nameof(Available), nameof(UpdateTitle),
                nameof(UpdateNotes), nameof(UpdateSizeText) })
                OnPropertyChanged(p);
            // A found update clears the status even in silent mode; "up to date" is shown only for
            // a manual check.
            if (info is not null) SetUpdateStatus(Text.Empty);
            else if (!silent) SetUpdateStatus(Text.Of("Update.UpToDate", UpdateService.CurrentVersion.ToString(3)));
            return info;
        }
        catch (LocalizedException e)
        {
            // Only LocalizedException is handled here; other exception types reach the caller, and
            // finally still clears the checking flag.
            if (!silent) SetUpdateStatus(e.Text);
            return null;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    /// <summary>Downloads the new installer, verifies its hash and hands it over to run.</summary>
    private async Task InstallAsync()
    {
        // Copied into a local so that every step below works on the same update info.
        UpdateInfo? info = _available;
        if (info is null) return;
        RecapSection[] sections = info.Notes.Count > 0
            ? [new RecapSection(Loc.T("Update.NotesHeader"), info.Notes)]
            : [];
        // If the user declines the recap dialog, nothing is downloaded and only the cancellation
        // is reported.
        if (!Dialogs.Recap(new RecapContent(
                Loc.F("Update.ConfirmTitle", info.Version.ToString(3)),
                Loc.F("Update.Size", info.Size / 1024.0 / 1024),
                sections,
                Loc.T("Update.ConfirmNote"), Loc.T("Update.Install"))))
        {
            SetUpdateStatus(Text.Of("Update.Cancelled"));
            return;
        }
        IsDownloading = true;
        DownloadProgress = 0;
        SetUpdateStatus(Text.Of("Update.Downloading"));
        try
        {
            // Progress<T> posts its callbacks to the context it was created on, here the UI
            // thread, so DownloadProgress is set there.
            var progress = new Progress<double>(p => DownloadProgress = p);
            string installer = await Task.Run(() =>
                _s.Updates.DownloadAsync(info, _s.UpdateDirectory, progress, CancellationToken.None));

            if (!UpdateService.VerifyFile(installer, info.Sha256))
            {
                // The empty catch keeps a failed delete from replacing the hash-mismatch message.
                try { File.Delete(installer); } catch { /* an unverified file must go */ }
                SetUpdateStatus(Text.Of("Update.HashMismatch"));
                return;
            }
            SetUpdateStatus(Text.Of("Update.Launching"));
            // With the hook set, the installer path goes to the hook and the method returns before
            // starting a process or shutting down.
            if (LaunchOverride is { } hook) { hook(installer); return; }
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            // The installer replaces the running application, so hand over and exit.
            System.Windows.Application.Current?.Shutdown();
        }
        catch (LocalizedException e) { SetUpdateStatus(e.Text); }
        catch (Exception e)
        {
            // Any other failure, such as Process.Start throwing, is logged and reported as a
            // launch failure.
            App.LogError(e);
            SetUpdateStatus(Text.Of("Update.LaunchFailed"));
        }
        finally
        {
            // Runs on every path, early returns included, so the commands are enabled again.
            IsDownloading = false;
        }
    }

    // ---------- diagnostics export ----------
    public RelayCommand ExportDiagnosticCommand { get; }

    /// <summary>The report in a form that can be sent.</summary>
    public string BuildDiagnostic()
    {
        // Speeds of 1,000,000,000 bit/s or more are shown in Gbit/s and lower ones in Mbit/s:
        // 2,500,000,000 gives 2.5 Gbit/s and 100,000,000 gives 100 Mbit/s.
        List<string> adapters = _facts.GetAdapters()
            .ActivePhysical()
            .Select(a => $"{a.Type}, " +
                         $"{(a.SpeedBitsPerSec >= 1_000_000_000 ? (a.SpeedBitsPerSec / 1e9) + " Gbit/s" : (a.SpeedBitsPerSec / 1e6) + " Mbit/s")}" +
                         $", MTU {a.Mtu}")
            .ToList();

        // Each journal entry becomes its tweak id, its UTC apply time to the minute and the count
        // of its undo values.
        List<string> journal = _s.Journal.Entries
            .Select(e => $"{e.TweakId} ({e.AppliedUtc:yyyy-MM-dd HH:mm} UTC, {e.Undo.Count} value(s))")
            .ToList();

        // Paths to the three error log files in the data directory, in the listed order.
        List<string> errorFiles = new[] { "errors.log", "errors.1.log", "errors.2.log" }
            .Select(n => Path.Combine(_s.DataDir, n))
            .ToList();

        // The report is stamped with the current local time.
        return DiagnosticReport.Build(new DiagnosticInput(
            AppVersion: UpdateService.CurrentVersion.ToString(3),
            WindowsName: _facts.WindowsName,
            WindowsBuild: _facts.WindowsBuild,
            Language: Loc.Language,
            Administrator: _facts.IsAdministrator,
            License: _s.License.Status.State.ToString(),
            ConsentGranted: _s.SpeedConsentRemembered,
            ActiveProvider: _s.Speed.Name,
            DailyTestsUsed: _s.SpeedUsage.UsedToday,
            Adapters: adapters,
            JournalTail: journal,
            ErrorLogTail: errorFiles), DateTimeOffset.Now);
    }

    private void ExportDiagnostic()
    {
        // The suggested file name carries the local date and time to the minute.
        string? path = Dialogs.SaveFile($"PelbeVan-diagnostic-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Loc.T("About.DiagFilter") + "|*.txt");
        // A null path returns without writing anything or setting a status.
        if (path is null) return;
        try
        {
            // Building the report is also inside the try, so a failure there is logged and
            // reported the same way as a write failure.
            File.WriteAllText(path, BuildDiagnostic());
            _shell?.Status(Text.Of("About.DiagSaved", Path.GetFileName(path)));
        }
        catch (Exception e)
        {
            App.LogError(e);
            _shell?.Status(Text.Of("About.DiagFailed"));
        }
    }

    // ---------- third-party notices ----------
    public RelayCommand ToggleNoticesCommand { get; }
    public bool ShowNotices
    {
        get => _showNotices;
        set => Set(ref _showNotices, value);
    }
    /// <summary>
    /// Read once per process and kept in the static field; an empty result is kept too, because it
    /// is not null.
    /// </summary>
    public string NoticesText => _notices ??= ReadNotices();
    private static string? _notices;

    private static string ReadNotices()
    {
        try
        {
            using Stream? s = typeof(AboutViewModel).Assembly.GetManifestResourceStream("PelbeVan.THIRD-PARTY-NOTICES.txt");
            // A missing resource gives an empty string, as does any exception while reading.
            if (s is null) return "";
            using var reader = new StreamReader(s);
            return reader.ReadToEnd().Trim();
        }
        catch { return ""; }
    }
}
