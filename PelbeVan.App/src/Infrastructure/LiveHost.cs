/*
 * Keeps the tray icon, power watcher, timers and game and phone hosts alive independently of any
 * window. Start wires monitor, license and language events to tray refreshes, posting them to the
 * UI thread with Ui.Post. A one-minute timer runs DataTick on the thread pool to record Wi-Fi
 * readings and raise data-quota notifications. A 15-minute timer calls RefreshLicenseAsync only
 * once _licenseDue has passed, and each refresh works out the next due time. Start must run first,
 * because _tray stays null until then. Dispose stops the timers, disposes the owned hosts and
 * leaves the static language event.
 */
using PelbeVan.App.ViewModels;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;
using System.Windows.Threading;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// The tray icon's effective life : it outlives every window so monitoring and alerts keep working with the main window closed.
/// Also warns once a day while the offline grace of the license is about to end.
/// </summary>
public sealed class LiveHost : IDisposable
{
    readonly AppServices _s;
    /// <summary>
    /// Callbacks from the owner: _open runs on tray activation and the menu's Open item, _openLive
    /// on a balloon click, and _quit on the menu's Quit item.
    /// </summary>
    readonly Action _open, _openLive, _quit;
    readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Supplies the random fraction passed to LicenseRecheck.NextDue on every successful refresh.
    /// </summary>
    readonly Random _random = new();
    TrayIcon? _tray;
    PowerWatcher? _power;
    /// <summary>
    /// UTC time after which the next license timer tick refreshes.
    /// </summary>
    DateTimeOffset _licenseDue;
    DateTime _lastTrayUpdate;
    /// <summary>
    /// Local date of the last grace warning, so the warning is sent at most once per day.
    /// </summary>
    string _graceWarnedDay = "";
    bool _disposed;
    DispatcherTimer? _dataTimer;
    /// <summary>
    /// Makes sure the traffic source is started at most once, however often the license status
    /// changes.
    /// </summary>
    bool _trafficStarted;
    /// <summary>
    /// The state last shown; while in a game it is compared to let a state change through the
    /// throttle.
    /// </summary>
    TrayState? _lastTrayState;

    public LiveHost(AppServices services, Action open, Action openLive, Action quit)
    {
        _s = services; _open = open; _openLive = openLive; _quit = quit;
        // Ticks only check the due time, so the real refresh interval comes from NextDue, rounded
        // up to the next 15-minute tick.
        _licenseTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(15) };
        _licenseTimer.Tick += async (_, _) =>
        {
            if (DateTimeOffset.UtcNow >= _licenseDue) await RefreshLicenseAsync();
        };
    }

    public TrayIcon? Tray => _tray;

    public void Start(bool checkLicense = true, bool phone = true)
    {
        // The tray is created first so that ApplyLicense and UpdateTray below have an icon to
        // update.
        _tray = new TrayIcon();
        _tray.Activated += () => _open();
        _tray.BalloonClicked += () => _openLive();
        _tray.MenuRequested += (_, _) => ShowMenu();
        _tray.Show(TrayState.Waiting, Loc.T("Tray.Waiting"));

        // Monitor events can arrive off the UI thread. Ticks ask for a throttled update, while
        // state changes force one.
        _s.Monitor.TickProduced += (Core.Live.LiveTick _) => Ui.Post(() => UpdateTray(false));
        _s.Monitor.StateChanged += () => Ui.Post(() => UpdateTray(true));
        _s.Monitor.EventChanged += OnEvent;
        _s.License.StatusChanged += (_, _) => Ui.Post(ApplyLicense);
        Loc.LanguageChanged += OnLanguageChanged;

        _power = new PowerWatcher();
        _power.SleepChanged += sleeping => _s.Monitor.SetPaused(PauseReason.Sleep, sleeping);
        // A battery pause applies only while PauseOnBattery is set; otherwise the pause is
        // cleared.
        _power.BatteryChanged += onBattery => _s.Monitor.SetPaused(PauseReason.Battery, onBattery && _s.MonitorSettings.PauseOnBattery);
        // Sets the battery pause from the current power state before the monitor starts, instead
        // of waiting for an event.
        ApplyBattery();
        // Runs before Monitor.Start, so the Locked pause is already in place when monitoring
        // begins.
        ApplyLicense();
        _s.Monitor.Start();

        _dataTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        _dataTimer.Tick += (_, _) => Task.Run(DataTick);
        _dataTimer.Start();
        // Runs one tick at once instead of waiting the first minute.
        Task.Run(DataTick);
        Task.Run(ReapplyLimitsAsync);
        // The leftover cleanup starts here, and GameHost receives its task as StartupCleanup.
        Games = new GameHost(_s, () => _tray) { StartupCleanup = Task.Run(CleanGameLeftoversAsync) };
        Games.Start();
        if (phone) { Phone = new PhoneHost(_s, false, 47615); Phone.Start(); }
        if (_s.Settings.CheckUpdatesAtStartup) Task.Run(UpdateGameCatalogAsync);
        // With checkLicense false, the license timer never starts and no refresh is made.
        if (!checkLicense) return;
        // Due now until the refresh below sets the real next due time.
        _licenseDue = DateTimeOffset.UtcNow;
        _licenseTimer.Start();
        _ = RefreshLicenseAsync();
    }

    void OnLanguageChanged() => UpdateTray(true);

    public void ApplyBattery() => _s.Monitor.SetPaused(PauseReason.Battery, PowerWatcher.OnBattery() && _s.MonitorSettings.PauseOnBattery);

    void ApplyTraffic()
    {
        if (_trafficStarted || _disposed || !_s.Features.Allows(Core.Licensing.Feature.AppTraffic)) return;
        _trafficStarted = true;
        Task.Run(() =>
        {
            // An exception counts the same as a false result: traffic is unavailable.
            try { TrafficAvailable = _s.Traffic.Start(); }
            catch (Exception ex) { App.LogError(ex); TrafficAvailable = false; }
            // Raised on a thread-pool thread, so handlers must marshal to the UI themselves.
            TrafficStateChanged?.Invoke();
        });
    }

    /// <summary>Null until the traffic source has been started ; then whether it is running.</summary>
    public static bool? TrafficAvailable { get; private set; }

    public static event Action? TrafficStateChanged;

    /// <summary>
    /// Each failure is caught and logged, so one bad tick leaves the next one unaffected.
    /// </summary>
    void DataTick()
    {
        try
        {
            if (_s.Features.Allows(Core.Licensing.Feature.Wifi))
            {
                var snap = _s.Wifi.Read();
                // Skips a null snapshot and one read without full access.
                if (snap is { AccessLimited: false })
                {
                    _s.History.RecordWifi(DateTime.UtcNow, snap.RssiDbm, snap.SignalQuality, snap.Channel, snap.BandGhz);
                }
            }
            if (!_s.Features.Allows(Core.Licensing.Feature.DataUsage)) return;
            _s.DataUsage.Sample();
            var st = _s.MonitorSettings;
            if (st.DataQuotaGb <= 0 || !_s.Features.Allows(Core.Licensing.Feature.LiveAlerts)) return;  // data is a red alert
            var sum = _s.DataUsage.Summarize(st.DataResetDay);
            var period = sum.PeriodStart.ToString("yyyy-MM-dd");
            // A new period starts with level 0 again, so the quota alerts can fire once more after
            // the reset day.
            var already = st.DataNotifiedPeriod == period ? st.DataNotifiedLevel : 0;
            // Returns 0 when no level above the one already notified has been crossed; 100 means
            // the quota is reached.
            var level = Core.Traffic.DataUsageMeter.QuotaLevel(sum.PeriodTotal, st.DataQuotaGb, already);
            if (level == 0 || st.IsQuietTime(DateTime.Now) || !NotificationState.AcceptsNotifications()) return;  // untouched ; reaches them once quiet ends
            // The level is saved only when a notification is actually sent. Settings are replaced
            // through a clone, not changed in place.
            var fresh = st.Clone();
            fresh.DataNotifiedLevel = level;
            fresh.DataNotifiedPeriod = period;
            _s.SaveMonitorSettings(fresh);
            // Decimal gigabytes; for example, 45,300,000,000 bytes gives 45.3.
            var gb = sum.PeriodTotal / 1_000_000_000.0;
            Ui.Post(() => _tray?.Notify(Loc.T("Data.QuotaTitle"), Loc.F(level == 100 ? "Data.QuotaReached" : "Data.QuotaNear", gb, st.DataQuotaGb), level == 100));
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    public GameHost? Games { get; private set; }
    public PhoneHost? Phone { get; private set; }

    async Task UpdateGameCatalogAsync()
    {
        try
        {
            var hosts = _s.Settings.UpdateHosts is { Length: > 0 } configured ? configured : ["updates.example"];
            _s.GameCatalog = await Core.Games.GameCatalog.TryUpdateAsync(_s.GameCatalog, new Uri("https://updates.example/games.json"),
                hosts, _s.DataDir);
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Clears sessions left by a previous crash before monitoring or capture starts.</summary>
    async Task CleanGameLeftoversAsync()
    {
        try
        {
            // The named frame session is stopped whether or not the process runs as administrator;
            // the session restore needs admin.
            Core.Frames.EtwFrameSource.StopSession("PelbeVan-Frames");
            if (!_s.Facts.IsAdministrator) return;
            await _s.RestoreGameSessionAsync(false);
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Removes leftover session limits, then reapplies the saved limits if the license allows them.</summary>
    async Task ReapplyLimitsAsync()
    {
        try
        {
            if (!_s.Facts.IsAdministrator) return;
            // Leftover limits are removed even when the limiter is no longer licensed, so limits
            // from an earlier run don't stay in force.
            await _s.Limiter.RemoveSessionLimitsAsync();
            if (!_s.Features.Allows(Core.Licensing.Feature.AppLimiter)) return;
            await _s.Limiter.ReapplyAsync();
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>
    /// Runs on the UI thread, either posted from StatusChanged or called from Start.
    /// </summary>
    void ApplyLicense()
    {
        ApplyTraffic();
        Games?.Apply();
        _s.Monitor.SetPaused(PauseReason.Locked, !_s.Features.Allows(Core.Licensing.Feature.LiveMonitoring));
        var status = _s.License.Status;
        // Once per day, not on every status change.
        if (status.GraceEndingSoon)
        {
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            // The day is recorded only when an end time is known and the warning is actually sent.
            if (_graceWarnedDay != day && status.OfflineEndsUtc is { } until)
            {
                _graceWarnedDay = day;
                _tray?.Notify(Loc.T("Tray.GraceTitle"), Loc.F("Tray.GraceBody", until.ToLocalTime().DateTime), true);
            }
        }
        UpdateTray(force: true);
    }

    public async Task RefreshLicenseAsync()
    {
        try
        {
            var status = await Task.Run(() => _s.License.RefreshAsync());
            _licenseDue = Core.Licensing.LicenseRecheck.NextDue(DateTimeOffset.UtcNow, status.State,
                Core.Licensing.LicensingConfig.Default, _random.NextDouble());
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            // When a refresh throws, the next attempt comes after RetryWhenOffline.
            _licenseDue = DateTimeOffset.UtcNow + Core.Licensing.LicensingConfig.Default.RetryWhenOffline;
        }
    }

    /// <summary>
    /// Throttled : at most every 900 ms, and while in a game only on a state change until <see cref="GameTrayInterval"/> has passed.
    /// </summary>
    void UpdateTray(bool force)
    {
        // Nothing to update before Start or after Dispose.
        if (_tray is null || _disposed) return;
        var now = DateTime.UtcNow;
        var ingame = Games?.InGame is not null;
        // Outside a game, an update is skipped when it comes within 900 ms of the last one. In a
        // game, it is skipped only within 15 s and while the state is unchanged. For example, 5 s
        // after the last update, a change from Good to Warn still updates the tray.
        if (!force && (now - _lastTrayUpdate < (ingame ? GameTrayInterval : TimeSpan.FromMilliseconds(900)) && (!ingame || Describe().Item1 == _lastTrayState))) return;
        _lastTrayUpdate = now;
        var (state, tip) = Describe();
        _lastTrayState = state;
        _tray.Update(state, tip);
    }

    /// <summary>
    /// Checks in priority order: unlicensed gives Locked, then any pause, then no network, then
    /// idle quality gives Waiting, and otherwise the quality itself.
    /// </summary>
    public (TrayState State, string Tooltip) Describe()
    {
        var m = _s.Monitor;
        if (!_s.Features.Allows(Core.Licensing.Feature.LiveMonitoring))
            return (TrayState.Locked, "PelbeVan · " + Loc.T("Tray.Locked"));
        if (m.Pause != PauseReason.None)
            return (TrayState.Paused, "PelbeVan · " + Loc.T(PauseKey(m.Pause)));
        if (m.State == MonitorState.NoNetwork)
            return (TrayState.Bad, "PelbeVan · " + Loc.T("Tray.NoNetwork"));

        var q = LiveQuality.Evaluate(m.Recent(), DateTime.UtcNow);
        if (q.Key is "Idle")
            return (TrayState.Waiting, "PelbeVan · " + Loc.T("Tray.Waiting"));

        // Any key other than Good or Warn is shown as Bad.
        var state = q.Key switch { "Good" => TrayState.Good, "Warn" => TrayState.Warn, _ => TrayState.Bad };
        return (state, "PelbeVan · " + Loc.T(q.TextKey) + "\n" + LiveQuality.Line(q.Stats));
    }

    /// <summary>
    /// Flags are checked in order; for example, Sleep|Battery gives "Tray.PausedSleep". A pause
    /// without Sleep, Disabled or Battery, such as a user pause, gets the generic text.
    /// </summary>
    public static string PauseKey(PauseReason p) => p switch
    {
        _ when p.HasFlag(PauseReason.Sleep) => "Tray.PausedSleep",
        _ when p.HasFlag(PauseReason.Disabled) => "Tray.Disabled",
        _ when p.HasFlag(PauseReason.Battery) => "Tray.PausedBattery",
        _ => "Tray.Paused",
    };

    /// <summary>
    /// The menu is rebuilt on each request, so its header and labels match the current state and
    /// language.
    /// </summary>
    void ShowMenu()
    {
        if (_tray is null) return;
        var menu = new System.Windows.Controls.ContextMenu();
        var (_, tip) = Describe();
        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = tip.Replace("\n", " · "), IsEnabled = false });
        menu.Items.Add(new System.Windows.Controls.Separator());

        var open = new System.Windows.Controls.MenuItem { Header = Loc.T("Tray.Open") };
        open.Click += (_, _) => _open();
        menu.Items.Add(open);

        // Read when the menu opens; a click toggles from this value.
        var userPaused = _s.Monitor.Pause.HasFlag(PauseReason.User);
        var pause = new System.Windows.Controls.MenuItem { Header = Loc.T(userPaused ? "Tray.Resume" : "Tray.Pause") };
        pause.IsEnabled = _s.Features.Allows(Core.Licensing.Feature.LiveMonitoring) && _s.MonitorSettings.Enabled;
        pause.Click += (_, _) => _s.Monitor.SetPaused(PauseReason.User, !userPaused);
        menu.Items.Add(pause);

        menu.Items.Add(new System.Windows.Controls.Separator());
        var quit = new System.Windows.Controls.MenuItem { Header = Loc.T("Tray.Quit") };
        quit.Click += (_, _) => _quit();
        menu.Items.Add(quit);

        _tray.FocusForMenu();
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Can run off the UI thread, so the notification is posted.
    /// </summary>
    void OnEvent(EventChange change)
    {
        if (AlertPolicy.AlertKind(change) is null || !_s.Features.Allows(Core.Licensing.Feature.LiveAlerts)) return;
        var alert = _s.Alerts.Decide(change, _s.MonitorSettings, NotificationState.AcceptsNotifications());
        if (alert is null) return;

        // Outage alerts use the urgent notification flag.
        Ui.Post(() => _tray?.Notify(alert.Title.ToString(), alert.Body.ToString(), alert.Kind == LiveEventKind.Outage));
    }

    public void Dispose()
    {
        // Safe to call more than once; later calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _licenseTimer.Stop();
        _dataTimer?.Stop();
        Games?.Dispose();
        Phone?.Dispose();
        _power?.Dispose();
        _tray?.Dispose();
        // The event is static: left subscribed, it would keep this host alive.
        Loc.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// The minimum gap between unforced tray updates while in a game, when the state has not
    /// changed.
    /// </summary>
    internal static readonly TimeSpan GameTrayInterval = TimeSpan.FromSeconds(15);
}
