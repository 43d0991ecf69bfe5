/*
 * Backs the games page: every setting change clones the shared game settings, edits the clone and
 * saves it, and re-reads the settings through the services rather than caching them. A
 * settings-changed event posts Rebuild to the UI thread, which refills the game list, refreshes
 * the limit, lever, background and phone rows, raises the property notices and refreshes the
 * status. Game-host changes refresh the status and limit rows, and phone-host changes refresh the
 * phone state. Each switch-on asks for confirmation through a recap dialog and records consent
 * times. Lever advice is loaded once in the background when the page is first shown, and region
 * measurement runs on a background task and fills the region rows.
 */
using System.Collections.ObjectModel;
using System.IO;
using PelbeVan.App.Infrastructure;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.App.Views;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Traffic;
using PelbeVan.Core.Models;
using PelbeVan.Core.Games;
using PelbeVan.Core.Live;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Licensing;
using Microsoft.Win32;

namespace PelbeVan.App.ViewModels;

/// <summary>The games page: the game profile with its levers and limits, the phone link, the game list, region measurements and past sessions.</summary>
public sealed class GamesViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The shared services; each getter reads the current settings from here, so values reflect the
    /// latest save.
    /// </summary>
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Backs IsMeasuring and gates MeasureRegionsCommand, so a second measurement cannot start
    /// while one runs.
    /// </summary>
    private bool _measuring;
    /// <summary>
    /// Local time of the last successful measurement; while it is null, RebuildRegions leaves
    /// RegionStatus untouched.
    /// </summary>
    private DateTime? _measuredAt;

    /// <summary>
    /// Only RefreshStatus writes it, and it raises the change notice itself.
    /// </summary>
    public string StatusText { get; private set; } = "";
    /// <summary>
    /// Background and lever rows are made once and then refreshed; the game, region and session
    /// lists are cleared and refilled; limit rows are synced in place.
    /// </summary>
    public ObservableCollection<BackgroundRow> BackgroundRows { get; } = new();
    public ObservableCollection<LeverToggleRow> PcLeverRows { get; } = new();
    public ObservableCollection<LeverToggleRow> NetLeverRows { get; } = new();
    public ObservableCollection<LimitRowViewModel> LimitRows { get; } = new();
    public ObservableCollection<GameRow> GameList { get; } = new();
    public ObservableCollection<RegionRow> RegionRows { get; } = new();
    public ObservableCollection<SessionRow> Sessions { get; } = new();

    public GamesViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;

        // The editor offers the game presets within the app limit range, and its add callback is
        // AddLimitAsync.
        Editor = new LimitEditor(LimitRate.GamePresets, LimitRate.AppMin, LimitRate.AppMax, AddLimitAsync);
        // Disabled while the game profile feature is locked; a license change requeries it.
        ToggleProfileCommand = new RelayCommand(ToggleProfile, () => !Locked);
        MeasureRegionsCommand = new AsyncRelayCommand(MeasureAsync,
            () => !_measuring && _s.Features.Allows(Feature.Regions));
        AddGameCommand = new RelayCommand(AddGame);
        BrowseGameCommand = new RelayCommand(BrowseGame);
        // Any command parameter that is not a GameRow is ignored.
        RemoveGameCommand = new RelayCommand(p => { if (p is GameRow g) RemoveGame(g); });

        // Rebuild touches bound collections, so it is posted to the UI thread.
        _s.GameSettingsChanged += () => Ui.Post(Rebuild);
        _s.License.StatusChanged += (_, _) => Ui.Post(() =>
        {
            // An empty property name tells bindings that every property may have changed, so
            // Locked, LockText, PhoneLocked and the rest re-read; the requery then re-evaluates
            // each command's CanExecute.
            OnPropertyChanged(string.Empty);
            CommandManager.InvalidateRequerySuggested();
        });

        // A game starting or ending refreshes the status and the limits, also while this page is not showing.
        var host = GameHost.Instance;
        // With no game host at construction no handler is attached, and the status only changes on
        // rebuilds.
        if (host is not null)
            host.Changed += () => Ui.Post(() => { RefreshStatus(); RefreshLimits(); });

        Rebuild();
    }

    /// <summary>
    /// Region names and values are localized, so the region rows are rebuilt along with the rest.
    /// </summary>
    protected override void OnLanguageChanged() { Rebuild(); RebuildRegions(); base.OnLanguageChanged(); }

    /// <summary>
    /// After the first successful load, LoadAdviceAsync returns at once, so later showings only
    /// rebuild and refresh.
    /// </summary>
    public async Task OnShownAsync()
    {
        Rebuild();
        RefreshStatus();
        await LoadAdviceAsync();
    }

    public bool Locked => !_s.Features.Allows(Feature.GameProfile);
    public string LockText => Loc.F("Live.Locked", _s.License.Status.Message);

    public bool ProfileEnabled => _s.GameSettings.ProfileEnabled;
    public string ProfileButtonText => Loc.T(ProfileEnabled ? "Games.Disable" : "Games.Enable");
    public RelayCommand ToggleProfileCommand { get; }

    /// <summary>
    /// Turning off is immediate and unconfirmed; only turning on goes through the recap dialog.
    /// </summary>
    private void ToggleProfile()
    {
        var s = _s.GameSettings.Clone();
        if (s.ProfileEnabled) { s.ProfileEnabled = false; _s.SaveGameSettings(s); _shell.Status(Text.Of("Games.Disabled")); return; }

        var sections = new List<string> { Loc.T("Games.Recap1"), Loc.T("Games.Recap2"), Loc.T("Games.RecapFrames") };
        // Only enabled rows are listed; with a.exe on and b.exe off the section reads with "a.exe
        // (its rate)" alone.
        var limited = s.LimitDuringGame.Where(l => l.Enabled).ToList();
        sections.Add(Loc.T("Games.RecapLevers"));
        sections.Add(Loc.T("Games.RecapNetLevers"));
        sections.Add(limited.Count == 0
            ? Loc.T("Games.RecapNoLimit")
            : Loc.F("Games.RecapLimits", string.Join(", ", limited.Select(l => $"{l.Exe} ({LimitRate.Of(l.EffectiveBps)})"))));
        sections.Add(Loc.T("Games.Recap5"));
        // Declining saves nothing, since all edits so far are on the clone.
        if (!Dialogs.Recap(new RecapContent(Loc.T("Games.ConfirmTitle"), Loc.T("Games.ConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"), sections)], Loc.T("Games.ConfirmNote"), Loc.T("Games.Enable"))))
        { _shell.Status(Text.Of("Limit.Cancelled")); return; }
        s.ProfileEnabled = true;
        // The time of the first consent is kept
        s.ConsentUtc ??= DateTime.UtcNow;
        // Enabling the module is the consent to the PC and network levers too
        s.PcLevers = true;
        // The consent version is stored with its time; RefreshStatus asks for a new consent
        // through NeedsNewLeversConsent.
        s.LeversConsentUtc = DateTime.UtcNow;
        s.LeversConsentVersion = GameSettings.CurrentLeversConsent;
        // The network levers get a consent time but no version.
        s.NetLevers = true;
        s.NetLeversConsentUtc = DateTime.UtcNow;
        _s.SaveGameSettings(s);
        _shell.Status(Text.Of("Games.Enabled"));
    }

    /// <summary>
    /// The shared settings are never edited in place: a clone is changed and saved whole.
    /// </summary>
    private void Save(Action<GameSettings> change)
    {
        var s = _s.GameSettings.Clone();
        change(s);
        _s.SaveGameSettings(s);
    }

    /// <summary>
    /// The setter raises no notice of its own; Rebuild notifies FastCadence.
    /// </summary>
    public bool FastCadence
    {
        get => _s.GameSettings.FastCadence;
        set => Save(s => s.FastCadence = value);
    }

    public bool SummaryNotification
    {
        get => _s.GameSettings.SummaryNotification;
        set => Save(s => s.SummaryNotification = value);
    }

    /// <summary>Whether a background application is slowed during a session; the ones left alone are kept as exceptions.</summary>
    internal bool IsSlowed(string exe) => !_s.GameSettings.BackgroundExceptions.Contains(exe, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// All entries matching in any casing are removed first, so the exception list holds at most
    /// one entry per exe; SetSlowed("App.exe", false) with "app.exe" present leaves only "App.exe".
    /// </summary>
    internal void SetSlowed(string exe, bool on) => Save(s =>
    {
        s.BackgroundExceptions.RemoveAll(e => string.Equals(e, exe, StringComparison.OrdinalIgnoreCase));
        if (!on) s.BackgroundExceptions.Add(exe);
    });

    public bool PcLevers
    {
        get => _s.GameSettings.PcLevers;
        set
        {
            // A binding echoing the current value does nothing and asks for no consent.
            if (value == PcLevers) return;
            // On a declined dialog, re-raising PcLevers makes the toggle, which already shows on,
            // read back the saved false.
            if (value)
            {
                // The consent is asked at each enabling and stored with its version.
                if (!Dialogs.Recap(new RecapContent(Loc.T("Games.LeversConfirmTitle"), Loc.T("Games.LeversConfirmIntro"),
                    [new RecapSection(Loc.T("Limit.ConfirmHeader"), [Loc.T("Games.RecapLevers")])],
                    Loc.T("Games.ConfirmNote"), Loc.T("Common.Apply"))))
                { _shell.Status(Text.Of("Limit.Cancelled")); OnPropertyChanged(nameof(PcLevers)); return; }
                Save(s => { s.PcLevers = true; s.LeversConsentUtc = DateTime.UtcNow; s.LeversConsentVersion = GameSettings.CurrentLeversConsent; });
                _shell.Status(Text.Of("Games.LeversOn"));
            }
            else
            {
                // Turning off clears the consent time but keeps the stored version.
                Save(s => { s.PcLevers = false; s.LeversConsentUtc = null; });
                _shell.Status(Text.Of("Games.LeversOff"));
            }
            OnPropertyChanged(nameof(PcLevers));
        }
    }

    public bool NetLevers
    {
        get => _s.GameSettings.NetLevers;
        set
        {
            if (value == NetLevers) return;
            if (value)
            {
                if (!Dialogs.Recap(new RecapContent(Loc.T("Games.NetLeversConfirmTitle"), Loc.T("Games.NetLeversConfirmIntro"),
                    [new RecapSection(Loc.T("Limit.ConfirmHeader"), [Loc.T("Games.RecapNetLevers")])],
                    Loc.T("Games.ConfirmNote"), Loc.T("Common.Apply"))))
                { _shell.Status(Text.Of("Limit.Cancelled")); OnPropertyChanged(nameof(NetLevers)); return; }
                // Declining returns early and re-raises NetLevers, just as the PC lever switch
                // does.
                Save(s => { s.NetLevers = true; s.NetLeversConsentUtc = DateTime.UtcNow; });
                _shell.Status(Text.Of("Games.NetLeversOn"));
            }
            else
            {
                // DSCP marking is cleared too, since the NetDscp setter only holds it while the
                // network levers are on.
                Save(s => { s.NetLevers = false; s.NetLeversConsentUtc = null; s.NetDscp = false; });
                _shell.Status(Text.Of("Games.NetLeversOff"));
            }
            OnPropertyChanged(nameof(NetLevers));
            // NetDscp is notified as well because turning off may have cleared it.
            OnPropertyChanged(nameof(NetDscp));
        }
    }

    // One click applies the recommended set of levers, once the advice has been read.
    private RelayCommand? _recommendedLevers;
    /// <summary>
    /// Made on first access; enabled only once LoadAdviceAsync has stored its inputs and the
    /// profile is not locked.
    /// </summary>
    public RelayCommand RecommendedLeversCommand => _recommendedLevers ??= new RelayCommand(
        SelectRecommendedLevers, () => !Locked && _pcAdviceInputs is not null);

    // One lever's own state; DSCP marking is kept as a setting of its own.
    internal bool IsLeverOn(string id) => id == "net.dscp" ? NetDscp : _s.GameSettings.IsLeverOn(id);
    /// <summary>
    /// DSCP goes through the NetDscp property; other levers live in a disabled list, where on
    /// removes every copy of the id and off adds one, so no id appears twice.
    /// </summary>
    internal void SetLeverOn(string id, bool on)
    {
        if (id == "net.dscp") { NetDscp = on; return; }
        Save(s =>
        {
            s.DisabledLevers.RemoveAll(x => x == id);
            if (!on) s.DisabledLevers.Add(id);
        });
        // The lever's title comes from a key built from its id, so "net.upload" gives
        // "Lever.net.upload.Title".
        _shell.Status(Text.Of(on ? "Games.LeverOn" : "Games.LeverOff", Text.Of($"Lever.{id}.Title")));
    }

    /// <summary>Whether the whole section the lever belongs to is on.</summary>
    internal bool LeverSectionOn(string id) => PelbeVan.Core.Boost.Pc.PcLevers.All.Contains(id) ? PcLevers : NetLevers;

    // The advice shown beside each lever: fixed for the network switches, decided from this system's facts for the PC ones.
    internal string AdviceFor(string id) => id switch
    {
        "net.dscp" => Loc.F("Advice.NotRecommended", Loc.T("Lever.Advice.Dscp")),
        "net.upload" => Loc.F("Advice.Recommended", Loc.T("Lever.Advice.net.upload")),
        "net.updates" => Loc.F("Advice.Recommended", Loc.T("Lever.Advice.net.updates")),
        _ => _pcAdvice is not null && _pcAdvice.TryGetValue(id, out var d)
            ? d.Applies ? Loc.F("Advice.Recommended", Loc.T("Lever.Advice.Yes")) : Loc.F("Advice.NotRecommended", d.Reason.ToString())
            : ""
    };

    /// <summary>The facts of this system the lever advice is decided from.</summary>
    private PcLeverInputs AdviceInputs(PcProfile profile, bool? sameAccount) => new()
    {
        Profile = profile,
        OnBattery = false,                 // the advice is given as for mains power
        WindowsBuild = _s.Facts.WindowsBuild,
        IsAdministrator = _s.Facts.IsAdministrator,
        SameAccountAsSession = sameAccount,
        ExePathKnown = true
    };

    /// <summary>
    /// Decisions keyed by lever id; while null, AdviceFor returns "" for every PC lever.
    /// </summary>
    private Dictionary<string, PcLeverDecision>? _pcAdvice;
    /// <summary>
    /// Stops a second load from starting when the page is shown again before the first finishes.
    /// </summary>
    private bool _adviceLoading;
    /// <summary>
    /// The inputs the advice was decided from; SelectRecommendedLevers needs them to pick the
    /// levers to turn off.
    /// </summary>
    private PcLeverInputs? _pcAdviceInputs;

    /// <summary>The levers' advice, read once; a failure leaves the advice empty rather than guessed.</summary>
    private async Task LoadAdviceAsync()
    {
        // A failed load leaves _pcAdvice null, so the next showing tries again.
        if (_pcAdvice is not null || _adviceLoading) return;
        _adviceLoading = true;
        try
        {
            // Probing the system runs on the thread pool; the await resumes on the UI thread,
            // where the rows are refreshed.
            var inputs = await Task.Run(() =>
            {
                var profile = _s.PcProbe.ReadQuick();
                // A failing account check becomes null, an unknown answer, instead of failing the
                // whole advice.
                bool? sameAccount; try { sameAccount = _s.SessionAccount.SameAsSessionUser(); } catch { sameAccount = null; }
                return AdviceInputs(profile, sameAccount);
            });
            _pcAdviceInputs = inputs;
            _pcAdvice = PcLeverPlan.Decide(inputs).ToDictionary(d => d.Id);
            // The rows already exist, so they are refreshed to show the advice just loaded.
            foreach (var row in PcLeverRows) row.Refresh();
        }
        catch (Exception ex) { App.LogError(ex); }
        finally { _adviceLoading = false; }
    }

    private void SelectRecommendedLevers()
    {
        // Without inputs nothing is turned off; the list then replaces the whole disabled list, so
        // levers the user turned off outside the recommended set come back on.
        var off = _pcAdviceInputs is null ? [] : PcLeverPlan.RecommendedOff(_pcAdviceInputs);
        // The recommended set also turns DSCP marking off.
        Save(s => { s.DisabledLevers = off.ToList(); s.NetDscp = false; });
        _shell.Status(Text.Of("Games.LeversRecommended"));
    }

    /// <summary>Built once: the switches of the PC levers and those of the network levers.</summary>
    private void RebuildLeverRows()
    {
        // The lever ids are fixed, so the rows are built on the first call only and refreshed on
        // every later one.
        if (PcLeverRows.Count == 0)
        {
            foreach (var id in PelbeVan.Core.Boost.Pc.PcLevers.All) PcLeverRows.Add(new LeverToggleRow(id, this));
            // DSCP is not among NetLeverIds and is appended as its own row; IsLeverOn and
            // SetLeverOn route it to NetDscp.
            foreach (var id in GameSettings.NetLeverIds.Append("net.dscp")) NetLeverRows.Add(new LeverToggleRow(id, this));
        }
        foreach (var row in PcLeverRows.Concat(NetLeverRows)) row.Refresh();
    }

    public bool NetDscp
    {
        get => _s.GameSettings.NetDscp;
        set
        {
            if (value == NetDscp) return;
            Save(s => s.NetDscp = value && s.NetLevers); // only while the network levers are on
            // Raised even when the saved value differs from the one asked for, such as true while
            // the network levers are off, so the switch snaps back.
            OnPropertyChanged(nameof(NetDscp));
        }
    }

    private void RefreshStatus()
    {
        var host = GameHost.Instance;
        // Profile on with an active game shows its name and elapsed time; profile on without one
        // shows waiting; profile off with a game recognised shows its name; otherwise plain off.
        StatusText = ProfileEnabled && host?.Active is not null
            ? Loc.F("Games.StatusPlaying", host.Active.Name, Durations.Of(DateTime.UtcNow - host.Active.StartUtc))
            : ProfileEnabled
                ? Loc.T("Games.StatusWaiting")
                // Off, yet a game is recognised: its name is shown.
                : host?.InGame is { } spot ? Loc.F("Games.StatusOffPlaying", spot.Name)
                : Loc.T("Games.StatusOff");
        // A newer set of levers needs a new consent
        if (ProfileEnabled && _s.GameSettings.NeedsNewLeversConsent && !_s.GameSettings.PcLevers)
            StatusText += " " + Loc.T("Games.LeversNewConsent");
        OnPropertyChanged(nameof(StatusText));
        // Sessions are rebuilt on each status refresh, so a game that just ended appears in the
        // list.
        RebuildSessions();
    }

    // ---- From a phone -------------------------------------------------------------------------

    public bool PhoneLocked => !_s.Features.Allows(Feature.PhonePage);
    public bool PhoneEnabled => _s.GameSettings.PhoneEnabled;
    public string PhoneButtonText => Loc.T(PhoneEnabled ? "Phone.Disable" : "Phone.Enable");
    /// <summary>
    /// These phone texts are written only by RefreshPhone, which raises their notices together.
    /// </summary>
    public string PhoneStatusText { get; private set; } = "";
    public string PhoneError { get; private set; } = "";
    public string PhoneUrl { get; private set; } = "";

    // Off is always available — a license that lapsed must not leave a switch that cannot be turned off.
    public RelayCommand TogglePhoneCommand => _togglePhone ??= new RelayCommand(TogglePhone, () => !PhoneLocked || PhoneEnabled);
    /// <summary>
    /// Enabled only while the phone host runs; with no host the command completes without doing
    /// anything.
    /// </summary>
    public AsyncRelayCommand NewLinkCommand => _newLink ??= new AsyncRelayCommand(
        () => PhoneHost.Instance is { } h ? h.NewLinkAsync() : Task.CompletedTask,
        () => PhoneHost.Instance?.Running == true);

    private RelayCommand? _togglePhone;
    private AsyncRelayCommand? _newLink;
    /// <summary>
    /// The host already subscribed to, so its Changed handler is attached once per host instance.
    /// </summary>
    private PhoneHost? _phoneHost;
    private ImageSource? _phoneQr;
    /// <summary>
    /// The URL the current QR image was made from; the image is remade only when the URL changes.
    /// </summary>
    private string _phoneUrlForQr = "";

    // The QR code of the phone link.
    public ImageSource? PhoneQr => _phoneQr;
    public bool HasPhoneQr => _phoneQr is not null;

    /// <summary>
    /// Follows the profile switch: off is immediate, on needs the recap confirmation.
    /// </summary>
    private void TogglePhone()
    {
        var s = _s.GameSettings.Clone();
        if (s.PhoneEnabled) { s.PhoneEnabled = false; _s.SaveGameSettings(s); _shell.Status(Text.Of("Phone.Disabled")); return; }
        // The consent lists what enabling the phone link does.
        if (!Dialogs.Recap(new RecapContent(Loc.T("Phone.ConfirmTitle"), Loc.T("Phone.ConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"), [Loc.F("Phone.Recap1", 47615), Loc.T("Phone.Recap2"), Loc.T("Phone.Recap3"), Loc.T("Phone.Recap4")])],
            Loc.T("Phone.ConfirmNote"), Loc.T("Phone.Enable"))))
        { _shell.Status(Text.Of("Limit.Cancelled")); return; }
        s.PhoneEnabled = true;
        // Only the first consent time is kept; later enablings leave it unchanged.
        s.PhoneConsentUtc ??= DateTime.UtcNow;
        _s.SaveGameSettings(s);
        _shell.Status(Text.Of("Phone.Enabled"));
    }

    private void RefreshPhone()
    {
        var h = PhoneHost.Instance;
        // A new host instance gets the handler, which posts this refresh back to the UI thread.
        if (h is not null && h != _phoneHost) { _phoneHost = h; h.Changed += () => Ui.Post(RefreshPhone); }

        PhoneError = h?.Error ?? "";
        // The URL is shown only while the host is running.
        PhoneUrl = h is { Running: true } ? h.Url : "";
        // Checks in order: switched off, not administrator, host not running (locked or starting),
        // a viewer connected, a URL to scan, and otherwise no LAN address.
        PhoneStatusText = !PhoneEnabled ? Loc.T("Phone.StatusOff")
            : !_s.Facts.IsAdministrator ? Loc.T("Phone.NeedsAdmin")
            : h is not { Running: true } ? (PhoneLocked ? Loc.T("Phone.StatusLocked") : Loc.T("Phone.StatusStarting"))
            : h.HasViewer ? Loc.T("Phone.StatusViewer")
            : PhoneUrl.Length > 0 ? Loc.T("Phone.StatusScan")
            : Loc.T("Phone.NoLan");

        if (PhoneUrl != _phoneUrlForQr)
        {
            _phoneUrlForQr = PhoneUrl;
            // An empty URL drops the QR image, so HasPhoneQr turns false.
            _phoneQr = PhoneUrl.Length > 0 ? QrImage.Of(PhoneUrl) : null;
        }

        OnPropertyChanged(nameof(PhoneEnabled));
        OnPropertyChanged(nameof(PhoneButtonText));
        OnPropertyChanged(nameof(PhoneLocked));
        OnPropertyChanged(nameof(PhoneStatusText));
        OnPropertyChanged(nameof(PhoneError));
        OnPropertyChanged(nameof(PhoneUrl));
        OnPropertyChanged(nameof(PhoneQr));
        OnPropertyChanged(nameof(HasPhoneQr));
        // Both phone commands depend on PhoneLocked, PhoneEnabled and the host's running state, so
        // CanExecute is requeried.
        CommandManager.InvalidateRequerySuggested();
    }
    public bool HasLimitRows => LimitRows.Count > 0;
    public LimitEditor Editor { get; }

    private void RefreshLimits()
    {
        var st = _s.GameSettings;
        // The limits the limiter holds now, both session and permanent ones.
        var current = _s.Limiter.Current();
        var playing = GameHost.Instance?.Active is not null;
        // Each row says which limit is in force now, and names the app as it is seen moving.
        var rows = st.LimitDuringGame.Select(l =>
        {
            // Exe names are matched ignoring case, with a session limit and a permanent one looked
            // up separately.
            var live = current.FirstOrDefault(c => c.Session && string.Equals(c.ExeName, l.Exe, StringComparison.OrdinalIgnoreCase));
            var perm = current.FirstOrDefault(c => !c.Session && string.Equals(c.ExeName, l.Exe, StringComparison.OrdinalIgnoreCase));
            // A session limit in force wins, then a permanent one, then row off, then profile off,
            // then playing with nothing applied; a row that is on, with the profile on and no
            // game, reads as applied later.
            var line = live is not null ? Loc.F("Games.LimitPcNow", LimitRate.Of(live.BitsPerSecond))
                : perm is not null ? Loc.F("Games.LimitPcPermanent", LimitRate.Of(perm.BitsPerSecond))
                : !l.Enabled ? Loc.T("Games.LimitPcNever")
                : !st.ProfileEnabled ? Loc.T("Games.LimitPcProfileOff")
                : playing ? Loc.T("Limit.PcNone")
                : Loc.T("Games.LimitPcLater");
            var (name, path) = Identity(l.Exe, l.DisplayName, l.ImagePath);
            return (l.Exe, Name: name, Path: path, l.EffectiveBps, l.Enabled, line);
        }).OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Existing rows are kept and updated, so toggles keep their bindings; new exes get a row
        // wired to the toggle and remove handlers.
        LimitRowViewModel.Sync(LimitRows, rows, exe =>
            new LimitRowViewModel(exe, ToggleLimitAsync, RemoveLimitAsync));
        OnPropertyChanged(nameof(HasLimitRows));

        // The editor's picker follows the apps seen now.
        Editor.Picker.SetApps(DetectedApps());
    }

    private (string Name, string? Path) Identity(string exe, string? savedName, string? savedPath)
    {
        // Reads the last traffic snapshot, or nothing when none exists; for "game.exe" not seen
        // and with no saved name the result is "game".
        var i = (_s.Traffic.Last?.Apps ?? []).Select(a => a.App).FirstOrDefault(a => string.Equals(a.ExeName, exe, StringComparison.OrdinalIgnoreCase));
        // The live identity first, then the name saved with the row, then the exe's own name.
        return (i?.DisplayName ?? savedName ?? System.IO.Path.GetFileNameWithoutExtension(exe), i?.ImagePath ?? savedPath);
    }

    /// <summary>
    /// Only programs with an exe name can be offered in the picker.
    /// </summary>
    private IEnumerable<AppChoice> DetectedApps() => (_s.Traffic.Last?.Apps ?? [])
        .Select(a => a.App).Where(a => a.ExeName is not null && a.Kind == AppKind.Program)
        .Select(a => new AppChoice(a.ExeName!, a.DisplayName, a.ImagePath));

    /// <summary>The confirmation of a game limit, with the cap spelled out.</summary>
    private static bool ConfirmGameLimit(string name, string exe, ulong bps) =>
        Dialogs.Recap(new RecapContent(Loc.F("Games.LimitConfirmTitle", name, LimitRate.Of(bps)), Loc.T("Limit.ConfirmIntro"),
            [new RecapSection(Loc.T("Limit.ConfirmHeader"),
                [Loc.F("Games.LimitLine1", exe, LimitRate.Of(bps)), Loc.T("Limit.Line2"),
                 Loc.T("Games.LimitLine3"), Loc.T("Games.LimitLine4")])],
            Loc.T("Limit.ConfirmNote"), Loc.T("Limit.Apply")));

    /// <summary>Switches one row; allowed while the profile is off, so a limit can be prepared beforehand.</summary>
    private async Task ToggleLimitAsync(LimitRowViewModel row)
    {
        // The new state is the opposite of what the row shows now.
        var turnOn = !row.IsOn;
        // Switching a row on is confirmed with the cap spelled out.
        if (turnOn && !ConfirmGameLimit(row.Name, row.Exe, row.Bps))
        { _shell.Status(Text.Of("Limit.Cancelled")); RefreshLimits(); return; }

        // Every row with this exe, in any casing, takes the new state.
        Save(s => { foreach (var l in s.LimitDuringGame.Where(l => string.Equals(l.Exe, row.Exe, StringComparison.OrdinalIgnoreCase))) l.Enabled = turnOn; });

        // Apply now when the machine is already running the game with this row on.
        if (GameHost.Instance?.Active is not null)
        {
            // A session limit is applied only with the profile on, administrator rights and the
            // limiter feature allowed; turning off removes it whenever a game is active.
            if (turnOn && _s.GameSettings.ProfileEnabled && _s.Facts.IsAdministrator && _s.Features.Allows(Feature.AppLimiter))
                await Task.Run(() => _s.Limiter.SetSessionAsync(row.Exe, row.Bps));
            else if (!turnOn)
                await Task.Run(() => _s.Limiter.RemoveSessionLimitAsync(row.Exe));
        }
        _shell.Status(turnOn ? Text.Of("Games.LimitEnabled", row.Name, LimitRate.Of(row.Bps)) : Text.Of("Games.LimitDisabled", row.Name));
        RefreshLimits();
    }

    private async Task RemoveLimitAsync(LimitRowViewModel row)
    {
        Save(s => s.LimitDuringGame.RemoveAll(l => string.Equals(l.Exe, row.Exe, StringComparison.OrdinalIgnoreCase)));
        // The session limit is removed even when no game is running.
        await Task.Run(() => _s.Limiter.RemoveSessionLimitAsync(row.Exe));
        _shell.Status(Text.Of("Limit.RowRemoved", row.Name));
        RefreshLimits();
    }

    /// <summary>A duplicate is an edit of the row, not a second row.</summary>
    private Task AddLimitAsync(AppChoice app, ulong bps)
    {
        // Found ignoring case, so "Game.exe" edits an existing "game.exe" row.
        var existing = _s.GameSettings.LimitDuringGame.FirstOrDefault(l => string.Equals(l.Exe, app.Exe, StringComparison.OrdinalIgnoreCase));
        // New rows start off, and an edited row keeps its on or off state.
        var keepOn = existing is not null && existing.Enabled;
        // Changing the cap of a row that is on is confirmed again.
        if (keepOn && existing!.EffectiveBps != bps && !ConfirmGameLimit(app.Name, app.Exe, bps))
        { _shell.Status(Text.Of("Limit.Cancelled")); return Task.CompletedTask; }
        // The cap of 10 rows applies only to a new exe; editing an existing row is allowed at the
        // cap.
        if (existing is null && _s.GameSettings.LimitDuringGame.Count >= 10)
        { _shell.Status(Text.Of("Games.LimitMax", 10)); return Task.CompletedTask; }
        // The name and the image are saved with the row.
        Save(s =>
        {
            // The old row is replaced by a new one; its place does not matter, as RefreshLimits
            // sorts by name.
            s.LimitDuringGame.RemoveAll(l => string.Equals(l.Exe, app.Exe, StringComparison.OrdinalIgnoreCase));
            s.LimitDuringGame.Add(new GameLimit { Exe = app.Exe, Bps = bps, Enabled = keepOn, DisplayName = app.Name, ImagePath = app.ImagePath });
        });
        _shell.Status(existing is not null ? Text.Of("Limit.Updated", app.Name, LimitRate.Of(bps)) : Text.Of("Limit.AddedInactive", app.Name, LimitRate.Of(bps)));
        RefreshLimits();
        return Task.CompletedTask;
    }

    // ---- Library: games the application does not measure, told to it --------------------------

    private string _addExe = "", _addError = "";
    public string AddExe { get => _addExe; set => Set(ref _addExe, value); }
    public string AddError { get => _addError; private set => Set(ref _addError, value); }

    public RelayCommand AddGameCommand { get; }
    public RelayCommand BrowseGameCommand { get; }
    public RelayCommand RemoveGameCommand { get; }
    /// <summary>
    /// A catalog from "site" gets its own text; any other origin counts as built in.
    /// </summary>
    public string CatalogText => Loc.F(_s.GameCatalog.Origin == "site" ? "Games.CatalogSite" : "Games.CatalogBuiltin", _s.GameCatalog.Version);

    private void AddGame()
    {
        // A null entry becomes empty, and ".exe" is added when missing, so "  mygame " becomes
        // "mygame.exe" while "Game.EXE" stays as it is.
        var exe = (_addExe ?? "").Trim();
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
        // An invalid name keeps the input and shows the error instead.
        if (!AppLimiter.IsValidExe(exe)) { AddError = Loc.F("Limit.InvalidApp", exe); return; }

        AddError = "";
        // A name already listed in any casing is not added again.
        Save(s => { if (!s.UserGames.Contains(exe, StringComparer.OrdinalIgnoreCase)) s.UserGames.Add(exe); });
        // The input is cleared only after a successful add.
        AddExe = "";
        _shell.Status(Text.Of("Games.Added", exe));
    }

    /// <summary>A picker that replaces the file dialog, for tests.</summary>
    internal static Func<string?>? BrowseOverride;

    private void BrowseGame()
    {
        string? path;
        // Tests supply the path here without any dialog being shown.
        if (BrowseOverride is { } over) path = over();
        else
        {
            // The filter pairs the localized label with the *.exe pattern.
            var dialog = new OpenFileDialog { Filter = Loc.T("Games.ExeFilter") + "|*.exe", CheckFileExists = true };
            path = dialog.ShowDialog() == true ? dialog.FileName : null;
        }
        // A cancelled dialog or a null override adds nothing.
        if (path is null) return;
        // Only the file name goes into the input; the folder is dropped.
        AddExe = System.IO.Path.GetFileName(path);
        AddGame();
    }

    /// <summary>
    /// Removes every listed entry matching the row's exe in any casing.
    /// </summary>
    private void RemoveGame(GameRow r) =>
        Save(s => s.UserGames.RemoveAll(g => string.Equals(g, r.Exe, StringComparison.OrdinalIgnoreCase)));

    // ---- Page ------------------------------------------------------------------------------------

    private void Rebuild()
    {
        var st = _s.GameSettings;
        GameList.Clear();
        // User-added games come first, named after the exe without its extension.
        foreach (var x in st.UserGames) GameList.Add(new GameRow(Path.GetFileNameWithoutExtension(x), x, Loc.T("Games.UserAdded"), true));
        // A catalog game whose provider has no catalog entry shows the provider key itself.
        foreach (var g in _s.GameCatalog.Games)
            GameList.Add(new GameRow(g.Name, string.Join(", ", g.Processes), g.Provider is { } p ? Loc.F("Games.MeasuredVia", _s.GameCatalog.Provider(p)?.Name ?? p) : Loc.T("Games.NotMeasurable"), false));
        RefreshLimits();

        // The background rows are made once, one per candidate.
        if (BackgroundRows.Count == 0)
            foreach (var exe in BackgroundEco.Candidates) BackgroundRows.Add(new BackgroundRow(exe, this));
        // The background rows are refreshed so they show the current exceptions.
        foreach (var r in BackgroundRows) r.Refresh();

        OnPropertyChanged(nameof(ProfileEnabled));
        OnPropertyChanged(nameof(ProfileButtonText));
        OnPropertyChanged(nameof(FastCadence));
        OnPropertyChanged(nameof(PcLevers));
        OnPropertyChanged(nameof(NetLevers));
        OnPropertyChanged(nameof(NetDscp));
        RebuildLeverRows();
        RefreshPhone();
        OnPropertyChanged(nameof(SummaryNotification));
        OnPropertyChanged(nameof(CatalogText));
        // Rebuild ends with RefreshStatus, which also rebuilds the sessions.
        RefreshStatus();
    }

    public string RegionStatus { get => _regionStatus; private set => Set(ref _regionStatus, value); }
    private string _regionStatus = "";
    /// <summary>
    /// Writing it also updates _measuring, which the measure command's CanExecute reads.
    /// </summary>
    public bool IsMeasuring { get => _measuring; private set => Set(ref _measuring, value); }

    public AsyncRelayCommand MeasureRegionsCommand { get; }
    /// <summary>
    /// Regions are shown only when at least two catalog games have a provider.
    /// </summary>
    public bool ShowRegions => _s.GameCatalog.Games.Count(g => g.Provider is not null) >= 2;
    public string ProviderNote
    {
        get
        {
            // Like MeasureAsync, only the first provider is used.
            var p = _s.GameCatalog.Providers.FirstOrDefault();
            return p is null ? "" : Loc.F("Games.ProviderNote", p.Name, p.Source);
        }
    }

    private async Task MeasureAsync()
    {
        var provider = _s.GameCatalog.Providers.FirstOrDefault();
        // With no provider, measuring does nothing.
        if (provider is null) return;
        IsMeasuring = true;
        RegionStatus = Loc.T("Games.Measuring");
        try
        {
            // Made on the UI thread, the Progress posts its updates back there; with 12 regions, a
            // report of 3 shows three of twelve.
            var progress = new Progress<int>(n => RegionStatus = Loc.F("Games.MeasuringN", n, provider.Regions.Count));
            _results = await Task.Run(() => _s.Regions.MeasureAsync(provider, progress));
            // The local time is kept for the "t" format in the best-region text.
            _measuredAt = DateTime.Now;
            RebuildRegions();
        }
        catch (Exception ex) { App.LogError(ex); RegionStatus = Loc.T("Games.MeasureFailed"); }
        finally { IsMeasuring = false; CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Empty until the first successful measurement, so the region rows start empty.
    /// </summary>
    private IReadOnlyList<RegionResult> _results = [];

    private void RebuildRegions()
    {
        RegionRows.Clear();
        // The best region is chosen in one place.
        var best = RegionProbe.Best(_results);
        // Unusable regions sort last through double.MaxValue; medians of 40 and 25 and one
        // unusable give 25, 40, unusable.
        foreach (var r in _results.OrderBy(r => r.Usable ? r.MedianMs : double.MaxValue))
        {
            var name = r.Region.DisplayName(Loc.Language);
            // The best region is marked "Good" and other usable ones "Idle"; missing jitter shows
            // a dash, and unreachable rows are "Bad".
            RegionRows.Add(r.Usable
                ? new RegionRow(name, Loc.F("Live.Ms", Math.Round(r.MedianMs!.Value)), r.JitterMs is { } j ? Loc.F("Games.JitterValue", j) : "—", Loc.F("Games.LossValue", r.LossPct), r == best, r == best ? "Good" : "Idle")
                : new RegionRow(name, Loc.T("Games.Unreachable"), "—", Loc.F("Games.LossValue", r.LossPct), false, "Bad"));
        }
        // Without a measurement time the status is left as is, such as a failure message.
        if (_measuredAt is { } t)
            RegionStatus = best is not null
                ? Loc.F("Games.BestRegion", best.Region.DisplayName(Loc.Language), Math.Round(best.MedianMs!.Value), t.ToString("t", Loc.Culture))
                : Loc.T("Games.NoUsable");
        OnPropertyChanged(nameof(ProviderNote));
    }

    // ---- Measured sessions ------------------------------------------------------------------

    public bool HasSessions => Sessions.Count > 0;

    private void RebuildSessions()
    {
        Sessions.Clear();
        try
        {
            // Each row shows the local start time in the short "g" format, the game and the
            // summary text from GameHost.
            foreach (var s in _s.History.GetGameSessions(10))
                Sessions.Add(new SessionRow(s.StartUtc.ToLocalTime().ToString("g", Loc.Culture), s.Game, GameHost.SummaryText(s)));
        }
        catch (Exception ex) { App.LogError(ex); }
        OnPropertyChanged(nameof(HasSessions));
    }
}
