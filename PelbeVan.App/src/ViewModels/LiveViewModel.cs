using System.Collections.ObjectModel;
using System.Windows.Input;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// The Live monitor page: one card per probed address, the events with their duration and the apps
/// that used the line meanwhile, the history chart (range and zoom), the Wi-Fi quality, pause/resume,
/// and the monitor's options (also shown on the Settings page).
/// </summary>
public sealed class LiveViewModel : ObservableObject, IPage, IPageVisibility
{
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    private bool _visible;
    private Choice _range;
    private int _window = 600;
    private IReadOnlyList<double?> _series = [];
    private DateTime? _seriesEnd;
    private double _step = 1;
    private IReadOnlyList<double?> _wifiSeries = [];
    private string _wifiText = "";
    private DateTime _statsReadUtc;
    private bool _startWithWindows;
    private IReadOnlyList<TargetStats> _stats = [];
    private int _eventsLoad;

    /// <summary>Hours of history per range; 0 is the live view of the last minutes.</summary>
    private static readonly Choice[] AllRanges =
    [
        new(0, "Live.RangeLive"), new(1, "Live.Range1h"), new(24, "Live.Range24h"),
        new(168, "Live.Range7d"), new(720, "Live.Range30d"),
    ];

    public LiveViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;
        _range = AllRanges[0];
        Retentions = new[] { 7, 30, 90, 365 }.Select(d => new Choice(d, "Live.Days", d)).ToList();

        _s.Monitor.TickProduced += t =>
        {
            // Nothing is queued for a hidden page; the gate is checked when the post runs.
            if (_visible) Ui.Post(() => { if (_visible && !RenderGate.Paused) OnTick(t); });
        };
        _s.Monitor.StateChanged += () => Ui.Post(RaiseStatus);
        _s.Monitor.EventChanged += _ => { if (_visible) Ui.Post(LoadEvents); };
        _s.License.StatusChanged += (_, _) => Ui.Post(() => OnPropertyChanged(string.Empty));

        TogglePauseCommand = new RelayCommand(TogglePause, () => !Locked && _s.MonitorSettings.Enabled);
        ClearHistoryCommand = new RelayCommand(ClearHistory);
        ZoomInCommand = new RelayCommand(() => Zoom(new ZoomRequest(2, 0)), () => _range.Value == 0);
        ZoomOutCommand = new RelayCommand(() => Zoom(new ZoomRequest(0.5, 0)), () => _range.Value == 0);
    }

    // ---- Page ----

    public Task OnShownAsync()
    {
        _visible = true;
        _s.Monitor.SetLiveView(true);
        LoadChart();
        LoadEvents();
        LoadStats();
        BuildCards(_s.Monitor.Recent().LastOrDefault());
        LoadWifi();
        RaiseStatus();
        return RefreshSettingsAsync();
    }

    public void OnHidden()
    {
        _visible = false;
        _s.Monitor.SetLiveView(false);
    }

    public bool Locked => !_s.Features.Allows(Feature.LiveMonitoring);
    public string LockText => Loc.F("Live.Locked", _s.License.Status.Message);

    // ---- Status and pause ----

    private bool UserPaused => _s.Monitor.Pause.HasFlag(PauseReason.User);
    public string PauseButtonText => Loc.T(UserPaused ? "Tray.Resume" : "Tray.Pause");

    public string StatusText
    {
        get
        {
            var m = _s.Monitor;
            if (Locked) return Loc.T("Tray.Locked");
            if (m.Pause != PauseReason.None) return Loc.T(LiveHost.PauseKey(m.Pause));
            if (m.State == MonitorState.NoNetwork) return Loc.T("Tray.NoNetwork");
            var q = LiveQuality.Evaluate(m.Recent(), DateTime.UtcNow);
            return Loc.T(q.TextKey) + " · " + LiveQuality.Line(q.Stats);
        }
    }

    public string StatusKey
    {
        get
        {
            var m = _s.Monitor;
            if (Locked || m.Pause != PauseReason.None) return "Idle";
            if (m.State == MonitorState.NoNetwork) return "Bad";
            return LiveQuality.Evaluate(m.Recent(), DateTime.UtcNow).Key;
        }
    }

    public RelayCommand TogglePauseCommand { get; }

    /// <summary>The same rule as the tray menu: the user flag flips, other pause reasons stay.</summary>
    private void TogglePause()
    {
        _s.Monitor.SetPaused(PauseReason.User, !UserPaused);
        RaiseStatus();
    }

    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusKey));
        OnPropertyChanged(nameof(PauseButtonText));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Target cards ----

    public ObservableCollection<TargetCard> Targets { get; } = [];

    private void OnTick(LiveTick tick)
    {
        BuildCards(tick);
        // Stats for the captions are read again once a minute, not on every tick.
        if (DateTime.UtcNow - _statsReadUtc > TimeSpan.FromMinutes(1)) LoadStats();
        if (_range.Value == 0) LoadChart();
        RaiseStatus();
    }

    private void BuildCards(LiveTick? tick)
    {
        if (tick is null) return;
        var anyAnswer = tick.Results.Any(r => r.RttMs is not null);
        foreach (var r in tick.Results)
        {
            var card = Targets.FirstOrDefault(c => c.Address == r.Address && c.Role == r.Role);
            if (card is null)
            {
                card = new TargetCard(r.Address, r.Role);
                // The router first, then the public hosts.
                if (r.Role == TargetRole.Gateway) Targets.Insert(0, card); else Targets.Add(card);
            }
            card.Value = r.RttMs is { } ms ? Loc.F("Live.Ms", Math.Round(ms)) : "—";
            card.StateKey = tick.IsNoNetwork ? "NoNetwork"
                : tick.IsSettling ? "Settling"
                : r.RttMs is null ? (anyAnswer && r.Role == TargetRole.Public ? "Host" : "Down")
                : r.RttMs > ConnectionQuality.FairPingMs ? "Degraded"
                : "Healthy";
            card.Caption = Caption(card);
        }
        // A card whose address left the probe list (new gateway, new targets) goes away.
        foreach (var gone in Targets.Where(c => !tick.Results.Any(r => r.Address == c.Address && r.Role == c.Role)).ToList())
            Targets.Remove(gone);
    }

    private string Caption(TargetCard card)
    {
        var st = _stats.FirstOrDefault(s => s.Address == card.Address && s.Role == card.Role);
        if (st is null || st.Sent == 0) return "";
        static string N(double? v) => v is { } x ? Math.Round(x).ToString("0", Loc.Culture) : "—";
        return Loc.F("Live.TargetStats", N(st.MedianMs), N(st.P95Ms), st.LossPct.ToString("0.#", Loc.Culture));
    }

    private void LoadStats()
    {
        _statsReadUtc = DateTime.UtcNow;
        try { _stats = _s.History.GetTargetStats(DateTime.UtcNow - TimeSpan.FromHours(1), DateTime.UtcNow); }
        catch (Exception ex) { App.LogError(ex); _stats = []; }
        foreach (var c in Targets) c.Caption = Caption(c);
    }

    // ---- Chart ----

    /// <summary>The ranges offered; the long ones only with the full history licence.</summary>
    public IReadOnlyList<Choice> Ranges => _s.Features.Allows(Feature.LiveHistoryFull)
        ? AllRanges
        : AllRanges.Where(r => r.Value <= 24).ToList();

    public Choice SelectedRange
    {
        get => _range;
        set
        {
            if (value is null || !Set(ref _range, value)) return;
            // Back to the live view: its default window, not the point count of the history range.
            if (value.Value == 0) ChartWindow = 600;
            LoadChart();
            LoadEvents();
            LoadWifi();
        }
    }

    public IReadOnlyList<double?> Series { get => _series; private set => Set(ref _series, value); }
    public DateTime? SeriesEnd { get => _seriesEnd; private set => Set(ref _seriesEnd, value); }
    public double StepSeconds { get => _step; private set => Set(ref _step, value); }
    public int ChartWindow { get => _window; private set => Set(ref _window, value); }
    public RelayCommand ZoomInCommand { get; }
    public RelayCommand ZoomOutCommand { get; }

    /// <summary>
    /// Scales the live window: a factor above 1 shows fewer samples (zoom in). The window stays
    /// anchored on the newest sample, so the centre of the request does not move it.
    /// </summary>
    private void Zoom(ZoomRequest z)
    {
        ChartWindow = (int)Math.Clamp(Math.Round(ChartWindow / z.Factor), 30, 3600);
        if (_range.Value == 0) LoadChart();
    }

    private void LoadChart()
    {
        try
        {
            if (_range.Value == 0)
            {
                // Live: one point per tick of the monitor's memory.
                var ticks = _s.Monitor.Recent();
                Series = LiveQuality.BestSeries(ticks).TakeLast(ChartWindow).ToList();
                SeriesEnd = ticks.Count > 0 ? ticks[^1].TimeUtc.ToLocalTime() : null;
                StepSeconds = 1;
            }
            else
            {
                var to = DateTime.UtcNow;
                var points = _s.History.GetSeries(to - TimeSpan.FromHours(_range.Value), to, 300);
                Series = points.Select(p => p.PublicMs).ToList();
                SeriesEnd = points.Count > 0 ? points[^1].TimeUtc.ToLocalTime() : null;
                StepSeconds = points.Count > 1 ? (points[^1].TimeUtc - points[0].TimeUtc).TotalSeconds / (points.Count - 1) : 60;
                ChartWindow = Math.Max(1, points.Count);
            }
        }
        catch (Exception ex) { App.LogError(ex); Series = []; }
    }

    // ---- Events ----

    public ObservableCollection<EventRow> Events { get; } = [];
    public bool HasEvents => Events.Count > 0;

    /// <summary>
    /// Events of the chosen range (the last hour for the live view), newest first. The history is
    /// read off the UI thread (each row asks it for its apps); only the latest load is shown.
    /// </summary>
    private async void LoadEvents()
    {
        var load = ++_eventsLoad;
        var hours = Math.Max(1, _range.Value);
        List<EventRow> rows = [];
        try
        {
            rows = await Task.Run(() =>
            {
                var now = DateTime.UtcNow;
                return _s.History.GetEvents(now - TimeSpan.FromHours(hours), now).OrderByDescending(e => e.StartUtc).Take(100)
                    .Select(e => Row(e, now)).ToList();
            });
        }
        catch (Exception ex) { App.LogError(ex); }
        if (load != _eventsLoad) return;
        Events.Clear();
        foreach (var r in rows) Events.Add(r);
        OnPropertyChanged(nameof(HasEvents));
    }

    private EventRow Row(LiveEvent e, DateTime nowUtc)
    {
        var local = e.StartUtc.ToLocalTime();
        var when = local.Date == DateTime.Today
            ? local.ToString("t", Loc.Culture)
            : local.ToString("g", Loc.Culture);
        var detail = e.Kind switch
        {
            LiveEventKind.Outage => Loc.T("Live.Scope." + e.Scope),
            LiveEventKind.Spike => Loc.F("Live.SpikeDetail", Math.Round(e.PeakMs ?? 0), Math.Round(e.BaselineMs ?? 0)),
            LiveEventKind.Loss => Loc.F("Live.LossDetail", (e.LossPct ?? 0).ToString("0.#", Loc.Culture)),
            _ => e.Detail ?? "",
        };
        var consumers = "";
        try
        {
            var apps = _s.History.GetTopApps(e.StartUtc, e.EndUtc ?? nowUtc, 3);
            if (apps.Count > 0) consumers = Loc.F("Live.Consumers", string.Join(", ", apps.Select(a => a.Name)));
        }
        catch (Exception ex) { App.LogError(ex); }
        var key = e.Kind is LiveEventKind.Outage or LiveEventKind.Loss ? "Bad" : "Warn";
        var symbol = e.Kind switch
        {
            LiveEventKind.Outage => "\uE871",
            LiveEventKind.Spike => "\uE7BA",
            LiveEventKind.Loss => "\uE7BA",
            _ => "\uE8AB",
        };
        var duration = Durations.Of(e.Duration(nowUtc)).ToString() + (e.IsOngoing ? " · " + Loc.T("Live.Ongoing") : "");
        return new EventRow(when, Loc.T("Live.Kind." + e.Kind), duration, detail, key, symbol, consumers);
    }

    // ---- Wi-Fi ----

    public IReadOnlyList<double?> WifiSeries { get => _wifiSeries; private set => Set(ref _wifiSeries, value); }
    public string WifiText { get => _wifiText; private set => Set(ref _wifiText, value); }
    public bool HasWifi => _wifiSeries.Count > 0;

    private void LoadWifi()
    {
        if (!_s.Features.Allows(Feature.Wifi)) { WifiSeries = []; WifiText = ""; OnPropertyChanged(nameof(HasWifi)); return; }
        try
        {
            var to = DateTime.UtcNow;
            var rows = _s.History.GetWifiSeries(to - TimeSpan.FromHours(Math.Max(1, _range.Value)), to);
            WifiSeries = rows.Select(r => (double?)r.Quality).ToList();
            WifiText = rows.Count == 0 ? ""
                : Loc.F("Live.WifiNow", rows[^1].Quality, rows[^1].Rssi is { } dbm ? dbm.ToString(Loc.Culture) : "—");
        }
        catch (Exception ex) { App.LogError(ex); WifiSeries = []; }
        OnPropertyChanged(nameof(HasWifi));
    }

    // ---- Options (this page and Settings) ----

    private void Save(Action<MonitorSettings> change)
    {
        var m = _s.MonitorSettings.Clone();
        change(m);
        _s.SaveMonitorSettings(m);
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    public bool MonitoringEnabled
    {
        get => _s.MonitorSettings.Enabled;
        set => Save(m => m.Enabled = value);
    }

    public bool PauseOnBattery
    {
        get => _s.MonitorSettings.PauseOnBattery;
        set
        {
            Save(m => m.PauseOnBattery = value);
            // Applied at once, like LiveHost.ApplyBattery: on battery now and the option on means paused.
            _s.Monitor.SetPaused(PauseReason.Battery, value && PowerWatcher.OnBattery());
            RaiseStatus();
        }
    }

    public bool AlertsLocked => !_s.Features.Allows(Feature.LiveAlerts);
    public bool AlertOutage { get => _s.MonitorSettings.AlertOutage; set => Save(m => m.AlertOutage = value); }
    public bool AlertSpike { get => _s.MonitorSettings.AlertSpike; set => Save(m => m.AlertSpike = value); }
    public bool AlertLoss { get => _s.MonitorSettings.AlertLoss; set => Save(m => m.AlertLoss = value); }

    public IReadOnlyList<int> AlertCaps { get; } = [1, 3, 5, 10, 20];
    public int DailyAlertCap { get => _s.MonitorSettings.DailyAlertCap; set => Save(m => m.DailyAlertCap = value); }

    public bool QuietEnabled { get => _s.MonitorSettings.QuietEnabled; set => Save(m => m.QuietEnabled = value); }

    /// <summary>Whole hours offered for quiet time, as "HH:00".</summary>
    public IReadOnlyList<string> Hours { get; } = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToList();

    public string QuietFrom
    {
        get => $"{_s.MonitorSettings.QuietFrom / 60:00}:00";
        set { if (Minutes(value) is { } v) Save(m => m.QuietFrom = v); }
    }

    public string QuietTo
    {
        get => $"{_s.MonitorSettings.QuietTo / 60:00}:00";
        set { if (Minutes(value) is { } v) Save(m => m.QuietTo = v); }
    }

    private static int? Minutes(string? hhmm) =>
        hhmm is { Length: >= 2 } && int.TryParse(hhmm[..2], out var h) && h is >= 0 and < 24 ? h * 60 : null;

    public IReadOnlyList<Choice> Retentions { get; }

    public Choice SelectedRetention
    {
        get => Retentions.FirstOrDefault(r => r.Value == _s.MonitorSettings.RetentionDays)
               ?? Retentions.First(r => r.Value == 30);
        // A shorter retention takes effect at the next flush, not at the next hourly maintenance.
        set { if (value is not null) { Save(m => m.RetentionDays = value.Value); _s.History.RequestMaintenance(); } }
    }

    public string AlertsTodayText => Loc.F("Live.AlertsToday", _s.Alerts.ShownToday, _s.MonitorSettings.DailyAlertCap, _s.Alerts.Pending);

    public string HistorySizeText => Loc.F("Live.HistorySize", Units.Bytes(_s.History.SizeBytes));

    public RelayCommand ClearHistoryCommand { get; }

    private void ClearHistory()
    {
        if (!Dialogs.Confirm(Loc.T("Live.ClearConfirm"))) return;
        try
        {
            _s.History.Clear();
            _shell.Status(Text.Of("Live.Cleared"));
        }
        catch (Exception ex) { App.LogError(ex); _shell.Status(Text.Of("Common.Failed")); }
        LoadChart();
        LoadEvents();
        LoadWifi();
        OnPropertyChanged(nameof(HistorySizeText));
    }

    // ---- Start with Windows ----

    public bool StartLocked => !_s.Features.Allows(Feature.StartWithWindows);

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            if (value == _startWithWindows) return;
            _ = SetStartWithWindowsAsync(value);
        }
    }

    private async Task SetStartWithWindowsAsync(bool on)
    {
        try
        {
            if (on) await Task.Run(() => _s.Startup.EnableAsync(Environment.ProcessPath ?? ""));
            else await Task.Run(() => _s.Startup.DisableAsync());
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            _shell.Status(Text.Of("Common.Failed"));
        }
        await RefreshSettingsAsync();
        // The logon entry is journaled; the Backups page lists it.
        _shell.NotifyChanged();
    }

    /// <summary>Re-reads the options (the start-with-Windows state from the scheduled task) and shows them.</summary>
    public async Task RefreshSettingsAsync()
    {
        try { _startWithWindows = await Task.Run(() => _s.Startup.IsEnabledAsync()); }
        catch (Exception ex) { App.LogError(ex); _startWithWindows = false; }
        OnPropertyChanged(string.Empty);
    }

    protected override void OnLanguageChanged()
    {
        // Event rows are plain text: rebuilt in the new language.
        if (_visible) LoadEvents();
        foreach (var c in Targets) c.Caption = Caption(c);
        WifiText = "";
        if (_visible) LoadWifi();
        base.OnLanguageChanged();
    }
}
