/*
 * Backs the dashboard page: it shows live ping statistics for a chosen target, runs a timed
 * download and upload speed test, runs a longer connection check, and turns the check's report
 * into hints and before-and-after effect rows. A background ping service feeds samples that
 * UpdateLiveStats folds into the stat tiles and the quality badge. The speed test and the check
 * both pass through the same gates for metered connections, daily quota and consent before they
 * may load the line. Their results go into the shared speed history and report store, and
 * RebuildHistory, RebuildCheck and RebuildLinkAsync rebuild the bound rows from that state
 * whenever data or the language changes.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;

namespace PelbeVan.App.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Shared service bag for ping, speed provider, usage quota, history, tweaks, journal and
    /// stored reports; every workflow here reads and writes through it.
    /// </summary>
    private readonly AppServices _s;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Exists only while a speed test runs: it is created with a timeout in RunSpeedTestAsync and
    /// is disposed and nulled in its finally block, so CancelTestCommand does nothing once the test
    /// ends.
    /// </summary>
    private CancellationTokenSource? _testCts;

    public ObservableCollection<StatItem> Stats { get; }
    public StatItem Ping { get; }
    public StatItem Jitter { get; }
    public StatItem Loss { get; }
    public StatItem Download { get; }
    public StatItem Upload { get; }
    public ObservableCollection<PingTarget> Targets { get; }
    public ObservableCollection<HistoryRow> History { get; } = [];
    public ObservableCollection<HintRow> Hints { get; } = [];
    public ObservableCollection<EffectRow> EffectRows { get; } = [];

    public string BannerTitle { get; private set; } = "";
    public IReadOnlyList<KeyValueRow> AdapterRows { get; private set; } = [];

    private IReadOnlyList<double?> _series = [];
    public IReadOnlyList<double?> PingSeries { get => _series; private set => Set(ref _series, value); }

    /// <summary>
    /// Holds a target from Targets. The constructor assigns the field directly so that the setter's
    /// restart logic does not run before the sample handler is attached.
    /// </summary>
    private PingTarget _selectedTarget;
    public PingTarget SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            // Null and the already-selected target are ignored, because Set returns false when the
            // value is unchanged; only a real change restarts pinging.
            if (value == null || !Set(ref _selectedTarget, value)) return;
            _s.Ping.Start(value.Host);
            // Old samples belonged to the previous host, so the chart and the three tiles are
            // cleared until new samples arrive.
            PingSeries = [];
            OnPropertyChanged(nameof(HasPingData));
            Ping.Value = Jitter.Value = Loss.Value = "—";
        }
    }

    private string _qualityTextKey = "Quality.Analyzing";
    public string QualityText => Loc.F("Dash.Connection", Text.Of(_qualityTextKey));

    private string _qualityKey = "Idle";
    public string QualityKey { get => _qualityKey; private set => Set(ref _qualityKey, value); }

    /// <summary>
    /// Rebuilt on every sample, because the text depends on the current sample count and the host
    /// being pinged.
    /// </summary>
    public string QualityTip => ConnectionQuality.Criteria(_s.Ping.Samples().Count, _selectedTarget?.Host ?? "");

    public bool HasPingData => _series.Any(v => v != null);

    private double _speedSeconds = 8;
    public double SpeedSeconds
    {
        get => _speedSeconds;
        set
        {
            // Rounded before comparing, so a slider value of 7.6 is stored as 8, and the text is
            // re-raised only when that rounded value actually changes.
            if (Set(ref _speedSeconds, Math.Round(value))) OnPropertyChanged(nameof(SpeedSecondsText));
        }
    }

    /// <summary>
    /// A provider with FixedSeconds overrides the user's choice, and the text shows that fixed
    /// value instead of the slider value.
    /// </summary>
    public string SpeedSecondsText => _s.Speed.FixedSeconds is { } fixedSeconds
        ? Loc.F("Dash.SpeedSecondsFixed", fixedSeconds)
        : Loc.F("Dash.SpeedSeconds", (int)_speedSeconds);

    public bool CanChooseDuration => _s.Speed.FixedSeconds is null && !_isTesting;
    public bool ShowPublicationNote => _s.Speed.PublishesResults;
    public string PublicationNote => Loc.F("Dash.SpeedMlabNote", _s.Speed.Name);
    public string TestsLeftText
        => Loc.F("Dash.TestsLeft", _s.SpeedUsage.RemainingToday, SpeedTestUsage.DailyLimit);

    private bool _isTesting;
    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            // CanChooseDuration also depends on the testing flag, so both derived properties are
            // re-raised together with it.
            if (Set(ref _isTesting, value))
            {
                OnPropertyChanged(nameof(IsNotTesting));
                OnPropertyChanged(nameof(CanChooseDuration));
            }
        }
    }
    public bool IsNotTesting => !_isTesting;

    private Text _phase = Text.Empty;
    public string PhaseText => _phase.ToString();
    private double? _liveSpeed;
    public string LiveSpeedText => _liveSpeed is { } v ? Loc.F("Unit.Mbps", v) : "";

    private Text _speedError = Text.Empty;
    public string SpeedErrorText => _speedError.ToString();
    private string? _speedServer;
    public string SpeedServerText => _speedServer is null ? "" : Loc.F("Dash.SpeedServer", _speedServer);
    private bool _userCancelled;
    private bool _uploading;

    private void SetSpeedError(Text t) { _speedError = t; OnPropertyChanged(nameof(SpeedErrorText)); }
    private void SetSpeedServer(string s) { _speedServer = s; OnPropertyChanged(nameof(SpeedServerText)); }

    /// <summary>
    /// Null until a test has measured loaded latency against a nonzero idle ping; the text then
    /// shows the grade and the added milliseconds.
    /// </summary>
    private (string Grade, double AddedMs)? _bufferbloat;
    private string _bufferbloatKey = "Idle";
    public string BufferbloatText => _bufferbloat is { } b
        ? Loc.F("Dash.Bufferbloat", b.Grade, b.AddedMs)
        : "—";
    public string BufferbloatKey { get => _bufferbloatKey; private set => Set(ref _bufferbloatKey, value); }

    public RelayCommand ClearHistoryCommand { get; }

    private string _adapterTitle = "";
    public string AdapterTitle { get => _adapterTitle; private set => Set(ref _adapterTitle, value); }
    private string _adapterLine1 = "";
    public string AdapterLine1 { get => _adapterLine1; private set => Set(ref _adapterLine1, value); }
    private string _adapterLine2 = "";
    public string AdapterLine2 { get => _adapterLine2; private set => Set(ref _adapterLine2, value); }
    private string _adapterLine3 = "";
    public string AdapterLine3 { get => _adapterLine3; private set => Set(ref _adapterLine3, value); }
    public bool HasHistory => History.Count > 0;

    /// <summary>
    /// Rebuilds the rows from the history service in its own order. Each row shows the local time
    /// in the current culture, the rounded speeds, and a detail with idle ping and server; when no
    /// idle ping was stored, the detail is just the server.
    /// </summary>
    private void RebuildHistory()
    {
        History.Clear();
        foreach (var t in _s.SpeedHistory.Items)
        {
            var detail = t.IdlePingMs is { } idle
                ? $"{Loc.F("History.DetailPing", N(idle, "0"), t.Server)}{(t.Bufferbloat is { } bb ? " · " + Loc.F("History.Bufferbloat", bb) : "")}"
                : t.Server;
            History.Add(new HistoryRow(
                t.AtUtc.ToLocalTime().ToString("g", Loc.Culture),
                Loc.F("History.Speeds", N(t.DownMbps, "0"), N(t.UpMbps, "0")),
                detail));
        }
        // ClearHistoryCommand's CanExecute reads History.Count, so the command state is requeried
        // after every rebuild.
        OnPropertyChanged(nameof(HasHistory));
        Requery();
    }

    public AsyncRelayCommand RunSpeedTestCommand { get; }
    public RelayCommand CancelTestCommand { get; }
    public AsyncRelayCommand RunCheckCommand { get; }
    public RelayCommand CancelCheckCommand { get; }
    public RelayCommand CopyCheckCommand { get; }

    public DashboardViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;

        Ping = new StatItem("Stat.Ping", "ms");
        Jitter = new StatItem("Stat.Jitter", "ms");
        Loss = new StatItem("Stat.Loss", "%");
        Download = new StatItem("Stat.Download", "Mbit/s");
        Upload = new StatItem("Stat.Upload", "Mbit/s");
        Stats = [Ping, Jitter, Loss, Download, Upload];

        Targets =
        [
            new PingTarget("Cloudflare", "1.1.1.1"),
            new PingTarget("Google", "8.8.8.8")
        ];
        // The router target is added only when an active physical adapter reports a non-empty
        // gateway; otherwise just the two public hosts are offered.
        var gateway = _s.Facts.GetAdapters().ActivePhysical()
            .Select(a => a.Gateway).FirstOrDefault(g => !string.IsNullOrEmpty(g));
        if (gateway != null) Targets.Add(new PingTarget("Target.Router", gateway, true));
        _selectedTarget = Targets[0];

        // The speed test and the check exclude each other: either command is disabled while either
        // workflow is running.
        RunSpeedTestCommand = new AsyncRelayCommand(RunSpeedTestAsync, () => !_isTesting && !_isChecking);
        // The flag is set before cancelling so that RunSpeedTestAsync's exception filter can tell
        // a user cancel apart from its own timeout.
        CancelTestCommand = new RelayCommand(() => { _userCancelled = true; _testCts?.Cancel(); }, () => _isTesting);
        RunCheckCommand = new AsyncRelayCommand(RunCheckAsync, () => !_isTesting && !_isChecking);
        CancelCheckCommand = new RelayCommand(() => _checkCts?.Cancel(), () => _isChecking);
        CopyCheckCommand = new RelayCommand(CopyCheck, () => _lastReport is not null && !_isChecking);
        ClearHistoryCommand = new RelayCommand(() => { _s.SpeedHistory.Clear(); RebuildHistory(); }, () => History.Count > 0 && !_isTesting);

        RebuildHistory();
        RefreshAdapter();

        // The sample argument is ignored: UpdateLiveStats rereads the whole snapshot from the ping
        // service, and the work is handed to Ui.Post instead of running inside the event.
        _s.Ping.SampleReceived += _ => Ui.Post(UpdateLiveStats);
        // Started only after the handler is attached, so no early sample is missed.
        _s.Ping.Start(_selectedTarget.Host);
    }

    /// <summary>
    /// Every row and caption holds strings already localized, so all of them are rebuilt in the new
    /// language before the base class raises its notifications.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        RefreshAdapter();
        UpdateLiveStats();
        RebuildHistory();
        RebuildCheck();
        base.OnLanguageChanged();
    }

    /// <summary>
    /// Formats numbers in the app's chosen culture instead of the thread culture, so decimal marks
    /// follow the selected language.
    /// </summary>
    private static string N(double value, string format)
        => value.ToString(format, Loc.Culture);

    public async Task OnShownAsync()
    {
        RefreshAdapter();
        await RebuildLinkAsync();
    }

    public bool HasHints => Hints.Count > 0;
    /// <summary>
    /// The effect card appears as soon as a baseline report exists, even before there is a newer
    /// report to compare it with.
    /// </summary>
    public bool HasEffectCard => _s.BeforeReport is not null;
    public bool HasEffect => EffectRows.Count > 0;
    public string EffectIntro => _s.BeforeReport is not null
        ? (HasEffect
            ? Loc.F("Verify.Compared", _s.BaselineSavedUtc.ToLocalTime().ToString("g", Loc.Culture))
            : Loc.F("Verify.Waiting", _s.BaselineSavedUtc.ToLocalTime().ToString("g", Loc.Culture)))
        : "";

    private RelayCommand? _openHint;
    public RelayCommand OpenHintCommand => _openHint ??= new RelayCommand(p =>
    {
        if (p is HintRow row) OpenTarget(row.Target);
    });
    /// <summary>
    /// A GameMode hint leads to the games page; every other hint target leads to the network page.
    /// </summary>
    private void OpenTarget(HintTarget target)
    {
        var item = target == HintTarget.GameMode
            ? _shell.NavItems.First(n => n.Page is GamesViewModel)
            : _shell.NavItems.First(n => n.Page is NetworkViewModel);
        _shell.Selected = item;
    }

    /// <summary>
    /// Hints come from this session's check report when there is one, otherwise from the stored
    /// last report; without either, the hint list ends up empty.
    /// </summary>
    internal async Task RebuildLinkAsync()
    {
        var report = _lastReport ?? _s.LastConnectionReport;
        IReadOnlyList<OptimizeHint> hints = [];
        if (report is not null)
        {
            try
            {
                // Only network tweaks that are not marked advanced are queried, and the query runs
                // on the thread pool.
                var statuses = await Task.Run(() => _s.Tweaks.GetStatusAsync(ct: default,
                    filter: i => i.Category == TweakCategory.Network && !i.Advanced));
                // Journal ids of the form "off.<id>" mark hints the user switched off; "off.dns"
                // yields "dns", which is passed on as a disabled id.
                var disabled = _s.Journal.Entries
                    .Select(e => e.TweakId)
                    .Where(id => id.StartsWith("off.", StringComparison.Ordinal))
                    .Select(id => id["off.".Length..])
                    .ToHashSet(StringComparer.Ordinal);
                hints = OptimizeHints.From(report, statuses, _s.GameSettings.NetLevers,
                    _s.GameSettings.IsLeverOn("net.upload"), disabled);
            }
            catch (Exception ex)
            {
                // A failure while building hints is logged and leaves the list empty instead of
                // breaking the page.
                App.LogError(ex);
            }
        }
        Hints.Clear();
        foreach (var h in hints)
            Hints.Add(new HintRow(h.Finding.ToString(), h.Action.ToString(),
                Loc.T(h.Target == HintTarget.GameMode ? "Hint.OpenGameMode" : "Hint.OpenOptimize"),
                h.Target));

        EffectRows.Clear();
        var before = _s.BeforeReport;
        // Effect rows are built only when the report is newer than the saved baseline, so the
        // baseline is never compared with itself or with an older report.
        if (before is not null && report is not null && report.AtUtc > _s.BaselineSavedUtc)
            foreach (var line in EffectCheck.Compare(before, report))
            {
                // Values are rounded to one decimal with a unit chosen by the line's Percent flag:
                // before 42.37 and after 18.04 show as "42.4 ms" and "18 ms".
                var unit = line.Percent ? " %" : " ms";
                var values = Loc.F("Verify.Values", $"{System.Math.Round(line.Before, 1)}{unit}",
                    $"{System.Math.Round(line.After, 1)}{unit}");
                EffectRows.Add(new EffectRow(
                    Loc.T(line.Metric switch { "ping" => "Verify.Ping", "jitter" => "Verify.Jitter", "loss" => "Verify.Loss", "down" => "Verify.Down", _ => "Verify.Up" }),
                    values,
                    Loc.T(line.Verdict switch { EffectVerdict.Better => "Verify.Better", EffectVerdict.Worse => "Verify.Worse", _ => "Verify.Same" }),
                    line.Verdict switch { EffectVerdict.Better => "Good", EffectVerdict.Worse => "Bad", _ => "Muted" }));
            }
        OnPropertyChanged(nameof(HasHints));
        OnPropertyChanged(nameof(HasEffect));
        OnPropertyChanged(nameof(HasEffectCard));
        OnPropertyChanged(nameof(EffectIntro));
    }

    /// <summary>
    /// Stops pinging while the page is hidden; Resume restarts it.
    /// </summary>
    public void Suspend() => _s.Ping.Stop();

    public void Resume()
    {
        // A no-op if pinging is already running, so returning to the page does not wipe a live
        // series.
        if (_s.Ping.IsRunning || _selectedTarget == null) return;
        _s.Ping.Start(_selectedTarget.Host);
        PingSeries = [];
        OnPropertyChanged(nameof(HasPingData));
    }

    private void SetPhase(Text phase) { _phase = phase; OnPropertyChanged(nameof(PhaseText)); }
    private void SetLiveSpeed(double? v) { _liveSpeed = v; OnPropertyChanged(nameof(LiveSpeedText)); }

    /// <summary>
    /// Describes the first active physical adapter, falling back to the adapter that holds the
    /// default route; without either, every field shows the no-connection state.
    /// </summary>
    private void RefreshAdapter()
    {
        var adapter = _s.Facts.GetAdapters().ActivePhysical().FirstOrDefault()
            ?? _s.Facts.GetAdapters().FirstOrDefault(x => x.IsDefaultRoute);
        if (adapter is null)
        {
            AdapterTitle = Loc.T("Dash.NoConnection");
            AdapterLine1 = AdapterLine2 = AdapterLine3 = "";
            AdapterRows = [];
            BannerTitle = AdapterTitle;
            // AdapterRows and BannerTitle have plain setters, so their changes are raised by hand.
            OnPropertyChanged(nameof(AdapterRows));
            OnPropertyChanged(nameof(BannerTitle));
            return;
        }
        // Link speed switches unit at one gigabit: 2,500,000,000 bit/s shows as 2.5 Gbit/s and
        // 300,000,000 as 300 Mbit/s.
        var speed = adapter.SpeedBitsPerSec >= 1_000_000_000
            ? Loc.F("Unit.Gbps", adapter.SpeedBitsPerSec / 1e9)
            : Loc.F("Unit.Mbps", adapter.SpeedBitsPerSec / 1e6);
        // Any adapter whose type does not contain "Wireless" is shown as Ethernet.
        var kind = adapter.Type.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ? "Wi-Fi" : "Ethernet";
        AdapterTitle = adapter.Description;
        AdapterLine1 = Loc.F("Dash.AdapterLine1", kind, speed, adapter.Mtu);
        AdapterLine2 = Loc.F("Dash.AdapterLine2", adapter.IPv4 ?? "—", adapter.Gateway ?? "—");
        AdapterLine3 = adapter.DnsServers?.Count > 0
            ? Loc.F("Dash.DnsServers", string.Join(", ", adapter.DnsServers))
            : Loc.T("Dash.DnsAuto");

        BannerTitle = $"{kind} · {speed}";
        OnPropertyChanged(nameof(BannerTitle));

        AdapterRows =
        [
            new(Loc.T("Conn.Type"), kind),
            new(Loc.T("Conn.Link"), $"{speed} · MTU {adapter.Mtu.ToString(Loc.Culture)}"),
            new(Loc.T("Conn.Ip"), adapter.IPv4 ?? "—"),
            new(Loc.T("Conn.Gateway"), adapter.Gateway ?? "—"),
            new(Loc.T("Conn.Dns"), adapter.DnsServers?.Count > 0
                ? string.Join(", ", adapter.DnsServers)
                : Loc.T("Conn.DnsAuto"))
        ];
        OnPropertyChanged(nameof(AdapterRows));
    }

    /// <summary>
    /// Recomputes all live tiles from one snapshot. Answered replies are sent minus lost; average
    /// ping needs one reply and jitter needs two, otherwise the tile shows a dash and stays Idle.
    /// </summary>
    private void UpdateLiveStats()
    {
        var s = _s.Ping.Snapshot();
        // Lost samples stay in the series as null, so the chart keeps gaps where replies were
        // missing.
        PingSeries = _s.Ping.Samples().Select(x => x.RttMs).ToList();
        var answered = s.Sent - s.Lost;

        Ping.Value = answered > 0 ? N(s.AvgMs, "0") : "—";
        Jitter.Value = answered > 1 ? N(s.JitterMs, "0.0") : "—";
        Loss.Value = s.Sent > 0 ? N(s.LossPercent, "0.#") : "—";

        Ping.Caption = answered > 0 ? Loc.F("Dash.PingCaption", s.MinMs, s.MaxMs) : "";
        Jitter.Caption = Loc.T("Dash.JitterCaption");
        Loss.Caption = s.Sent > 0 ? Loc.F("Dash.LossCaption", s.Lost, s.Sent) : "";

        var (qualityKey, qualityBadge) = ConnectionQuality.Evaluate(s);
        _qualityTextKey = qualityKey;
        QualityKey = qualityBadge;
        OnPropertyChanged(nameof(QualityText));
        OnPropertyChanged(nameof(QualityTip));
        OnPropertyChanged(nameof(HasPingData));

        // Ping grades under 30 ms as Good and under 80 ms as Warn; jitter uses 6 and 20 ms; loss
        // is Good only at exactly zero and Warn under 2 %.
        Ping.StateKey = answered == 0 ? "Idle" : s.AvgMs < 30 ? "Good" : s.AvgMs < 80 ? "Warn" : "Bad";
        Jitter.StateKey = answered < 2 ? "Idle" : s.JitterMs < 6 ? "Good" : s.JitterMs < 20 ? "Warn" : "Bad";
        Loss.StateKey = s.Sent == 0 ? "Idle" : s.LossPercent == 0 ? "Good" : s.LossPercent < 2 ? "Warn" : "Bad";

        // Fill scales against 150 ms, 40 ms and 5 % loss: an average of 45 ms gives 0.3, and 1 %
        // loss gives 0.2.
        Ping.Fill = answered > 0 ? s.AvgMs / 150 : 0;
        Jitter.Fill = answered > 1 ? s.JitterMs / 40 : 0;
        Loss.Fill = s.Sent > 0 ? s.LossPercent / 5 : 0;
    }

    /// <summary>
    /// Averages answered round-trip times inside the window; fewer than two answered samples give
    /// null, so callers treat one reply as no evidence.
    /// </summary>
    private double? AverageRtt(DateTime fromUtc, DateTime toUtc)
    {
        var rtts = _s.Ping.Samples()
            .Where(x => x.TimeUtc >= fromUtc && x.TimeUtc <= toUtc && x.RttMs != null)
            .Select(x => x.RttMs!.Value)
            .ToList();
        return rtts.Count >= 2 ? rtts.Average() : null;
    }

    /// <summary>
    /// Flow: pass the gates, record idle ping, measure download, then upload, grade bufferbloat
    /// from the ping samples gathered under load, and store the result in history. The phase and
    /// live-speed indicators are cleared whatever the outcome.
    /// </summary>
    private async Task RunSpeedTestAsync()
    {
        if (!MayStartSpeedTest()) return;

        var secs = _s.Speed.FixedSeconds ?? (int)SpeedSeconds;
        // The timeout is twice the provider's maximum duration plus ten seconds: a maximum of 20 s
        // gives a 50 s limit.
        _testCts = new CancellationTokenSource(_s.Speed.MaxDuration(secs) * 2 + TimeSpan.FromSeconds(10));
        _userCancelled = false;
        var ct = _testCts.Token;
        SetSpeedError(Text.Empty);
        IsTesting = true;
        Requery();
        Download.Value = Upload.Value = "…";

        _bufferbloat = null;
        BufferbloatKey = "Idle";
        OnPropertyChanged(nameof(BufferbloatText));
        // Idle latency is read from the ping service before any load starts; with no answered
        // replies it is 0, which turns off every bufferbloat grade below.
        var baseline = _s.Ping.Snapshot();
        var idle = baseline.Sent - baseline.Lost > 0 ? baseline.AvgMs : 0;

        // Grades a single direction for the history record; it returns null when that direction
        // gave no loaded average or there was no idle baseline.
        string? EvidenceGrade(double? loadedMs)
            => loadedMs is { } ms && idle > 0 ? ConnectionQuality.Bufferbloat(Math.Max(0, ms - idle)).Item1 : null;

        try
        {
            _uploading = false;
            // One progress object serves both directions; the _uploading flag decides which phase
            // label a sample gets.
            var live = new Progress<SpeedSample>(s =>
            {
                SetPhase(Text.Of(_uploading ? "Dash.PhaseUpload" : "Dash.PhaseDownload", s.Server));
                SetLiveSpeed(s.Mbps);
            });

            var t0 = DateTime.UtcNow;
            var dlResult = await _s.Speed.MeasureDownloadAsync(secs, 4, live, ct);
            var dl = dlResult.Mbps;
            SetSpeedServer(dlResult.Server);
            var t1 = DateTime.UtcNow;
            Download.Value = N(dl, "0");
            Download.StateKey = "Good"; Download.Fill = dl / 1000;
            // The first second of each direction is skipped so that the load ramp-up does not pull
            // the loaded average down.
            var loaded = AverageRtt(t0.AddSeconds(1), t1);
            double? loadedDown = loaded;

            _uploading = true;
            SetLiveSpeed(null);
            var t2 = DateTime.UtcNow;
            var upResult = await _s.Speed.MeasureUploadAsync(secs, 3, live, ct);
            var up = upResult.Mbps;
            var t3 = DateTime.UtcNow;
            var loadedUp = AverageRtt(t2.AddSeconds(1), t3);
            // The worse direction sets the overall grade: idle 20 ms with loaded averages of 45
            // and 65 ms gives 45 ms added.
            if (loadedUp is { } il && (loaded is null || il > loaded.Value)) loaded = il;
            SetSpeedServer(upResult.Server == dlResult.Server
                ? dlResult.Server
                : $"{dlResult.Server} / {upResult.Server}");

            Upload.Value = N(up, "0");
            Upload.StateKey = "Good"; Upload.Fill = up / 1000;

            if (loaded is { } l && idle > 0)
            {
                var addedMs = Math.Max(0, l - idle);
                var (gradeKey, gradeState) = ConnectionQuality.Bufferbloat(addedMs);
                _bufferbloat = (gradeKey, addedMs);
                BufferbloatKey = gradeState;
                OnPropertyChanged(nameof(BufferbloatText));
            }

            _s.SpeedHistory.Add(new SpeedTestRecord(
                DateTimeOffset.UtcNow,
                dl,
                up,
                idle > 0 ? idle : null,
                upResult.Server == dlResult.Server
                    ? dlResult.Server
                    : $"{dlResult.Server} / {upResult.Server}",
                _bufferbloat?.Grade,
                EvidenceGrade(loadedDown),
                EvidenceGrade(loadedUp)));
            RebuildHistory();

            _shell.Status(Text.Of("Dash.TestDone", dl, up));
        }
        catch (OperationCanceledException) when (_userCancelled)
        {
            ResetUnmeasured();
            _shell.Status(Text.Of("Dash.TestCancelled"));
        }
        catch (OperationCanceledException)
        {
            ResetUnmeasured();
            SetSpeedError(Text.Of("Speed.Timeout"));
            _shell.Status(Text.Of("Speed.Timeout"));
        }
        catch (Exception ex)
        {
            ResetUnmeasured();
            SetSpeedError(ex.ToText());
            _shell.Status(ex.ToText());
        }
        finally
        {
            IsTesting = false;
            SetPhase(Text.Empty);
            SetLiveSpeed(null);
            // Disposed and nulled so that CancelTestCommand cannot reach a finished test.
            _testCts?.Dispose();
            _testCts = null;
            Requery();
        }
    }

    private static bool ConfirmIfMetered()
    {
        // A CostOverride delegate, when set, replaces the system cost query. An unmetered
        // connection passes without asking; a metered one needs the user's confirmation.
        var cost = (AppsViewModel.CostOverride ?? ConnectionCost.Current)();
        return !ConnectionCost.IsMetered(cost)
               || Dialogs.Confirm(Loc.T("Data.MeteredSpeedTest"), "PelbeVan");
    }

    /// <summary>
    /// Gates run in a fixed order: metered confirmation, daily quota, consent, then
    /// SpeedTestPolicy. A refusal at any step stops the test and posts a status message.
    /// </summary>
    private bool MayStartSpeedTest()
    {
        if (!ConfirmIfMetered())
        {
            _shell.Status(Text.Of("Dash.TestCancelled"));
            return false;
        }

        // The quota and consent apply only to providers that publish results.
        if (_s.Speed.PublishesResults && _s.SpeedUsage.RemainingToday == 0)
        {
            SetSpeedError(Text.Of("MLab.DailyLimit", SpeedTestUsage.DailyLimit));
            _shell.Status(Text.Of("MLab.DailyLimit", SpeedTestUsage.DailyLimit));
            return false;
        }

        var newlyConsented = false;
        if (_s.Speed.PublishesResults && !_s.SpeedConsentRemembered)
        {
            var (agreed, remember) = Dialogs.MlabConsent();
            if (!agreed)
            {
                _shell.Status(Text.Of("Dash.TestCancelled"));
                return false;
            }
            newlyConsented = true;
            // A consent given just now counts for this test even when it is not remembered;
            // newlyConsented tells the policy so.
            if (remember) _s.RememberSpeedConsent();
        }

        var start = SpeedTestPolicy.TryStart(_s.Speed, _s.SpeedUsage,
            _s.SpeedConsentRemembered, newlyConsented);
        // Raised after TryStart, so the remaining count shown follows SpeedUsage after the policy
        // decision.
        OnPropertyChanged(nameof(TestsLeftText));
        if (start == SpeedTestStart.Allowed) return true;

        var message = start == SpeedTestStart.DailyLimitReached
            ? Text.Of("MLab.DailyLimit", SpeedTestUsage.DailyLimit)
            : Text.Of("Dash.TestCancelled");
        SetSpeedError(message);
        _shell.Status(message);
        return false;
    }

    /// <summary>
    /// Only the in-progress placeholder is replaced, so a download that finished keeps its number
    /// when the upload fails or is cancelled.
    /// </summary>
    private void ResetUnmeasured()
    {
        if (Download.Value == "…") Download.Value = "—";
        if (Upload.Value == "…") Upload.Value = "—";
    }

    /// <summary>
    /// Asks WPF to re-evaluate every command's CanExecute, because the predicates read plain fields
    /// that raise no events of their own.
    /// </summary>
    private static void Requery()
        => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    private Text _checkStep = Text.Empty;
    private double _checkProgress;
    private ConnectionReport? _lastReport;
    private bool _isChecking;

    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            if (Set(ref _isChecking, value))
            {
                OnPropertyChanged(nameof(IsNotChecking));
                Requery();
            }
        }
    }
    public bool IsNotChecking => !_isChecking;

    public string CheckStepText => _checkStep.ToString();
    public double CheckProgress { get => _checkProgress; private set => Set(ref _checkProgress, value); }

    public ObservableCollection<FindingRow> CheckFindings { get; } = [];

    public bool HasCheck => _lastReport is not null;
    public string CheckOverallText => _lastReport is { } r
        ? Loc.F("Check.Overall", Loc.T("Verdict." + r.Overall))
        : "";
    public string CheckOverallKey => _lastReport is { } r ? VerdictKey(r.Overall) : "Idle";
    public string CheckDateText => _lastReport is { } r
        ? Loc.F("Check.MeasuredAt", r.AtUtc.ToLocalTime().ToString("g", Loc.Culture))
        : "";

    /// <summary>
    /// Maps verdicts to the style keys the stat tiles use; unknown verdicts stay muted.
    /// </summary>
    private static string VerdictKey(Verdict v) => v switch
    {
        Verdict.Good => "Good",
        Verdict.Watch => "Warn",
        Verdict.Fix => "Bad",
        _ => "Muted",
    };

    /// <summary>
    /// Rebuilds the finding rows from the last report in the current language; optional cause,
    /// advice and app lines become empty strings when missing.
    /// </summary>
    private void RebuildCheck()
    {
        CheckFindings.Clear();
        if (_lastReport is { } report)
            foreach (var f in report.Findings)
                CheckFindings.Add(new FindingRow(
                    Loc.T("Check.Area." + f.Area),
                    Loc.T("Verdict." + f.Verdict),
                    VerdictKey(f.Verdict),
                    f.Summary.ToString(),
                    f.Cause is null ? "" : Loc.F("Check.CauseLine", f.Cause),
                    f.Advice is null ? "" : Loc.F("Check.AdviceLine", f.Advice),
                    f.AppRole is null ? "" : Loc.F("Check.AppLine", f.AppRole)));
        OnPropertyChanged(nameof(HasCheck));
        OnPropertyChanged(nameof(CheckOverallText));
        OnPropertyChanged(nameof(CheckOverallKey));
        OnPropertyChanged(nameof(CheckDateText));
    }

    /// <summary>
    /// Runs the same gates as MayStartSpeedTest, but a refusal returns a reason instead of
    /// aborting, so the check still runs without a load test and the report can say why that part
    /// was skipped.
    /// </summary>
    private (ISpeedTestProvider? Provider, Text? Skipped) LoadProvider()
    {
        if (!ConfirmIfMetered())
            return (null, Text.Of("Check.LoadMetered"));
        // A provider that does not publish results skips both the quota and the consent steps.
        if (!_s.Speed.PublishesResults)
            return (_s.Speed, null);

        if (_s.SpeedUsage.RemainingToday == 0)
            return (null, Text.Of("Check.LoadQuota", SpeedTestUsage.DailyLimit));

        var newlyConsented = false;
        if (!_s.SpeedConsentRemembered)
        {
            var (agreed, remember) = Dialogs.MlabConsent();
            if (!agreed) return (null, Text.Of("Check.LoadDeclined"));
            newlyConsented = true;
            if (remember) _s.RememberSpeedConsent();
        }
        var start = SpeedTestPolicy.TryStart(_s.Speed, _s.SpeedUsage,
            _s.SpeedConsentRemembered, newlyConsented);
        OnPropertyChanged(nameof(TestsLeftText));
        return start == SpeedTestStart.Allowed
            ? (_s.Speed, null)
            : (null, Text.Of("Check.LoadQuota", SpeedTestUsage.DailyLimit));
    }

    /// <summary>
    /// Passed unchanged to ConnectionCheck; null is passed through as is.
    /// </summary>
    internal IConnectionProbes? CheckProbes { get; set; }

    internal TimeSpan? CheckPingInterval { get; set; }

    /// <summary>
    /// The provider gate runs before IsChecking is set, so any consent dialog appears while the
    /// page is still idle. The check then runs on the thread pool with a three-minute limit.
    /// </summary>
    private async Task RunCheckAsync()
    {
        var (provider, skipped) = LoadProvider();
        var adapter = _s.Facts.GetAdapters().ActivePhysical().FirstOrDefault();
        var wifi = adapter?.Type.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ?? false;
        // Only the adapter's first IPv4 DNS server is tested; when there is none, dns is null.
        var dns = adapter?.DnsServers?.FirstOrDefault(d =>
                      IPAddress.TryParse(d, out var ip)
                      && ip.AddressFamily == AddressFamily.InterNetwork)
                  ?? null;
        var others = DnsProviders.All.Select(p => (p.Name, p.Primary)).ToList();

        _checkCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        IsChecking = true;
        CheckProgress = 0;
        var progress = new Progress<ConnectionCheck.Step>(st =>
        {
            _checkStep = Text.Of("Check.Progress", st.Index, st.Total, st.Label);
            OnPropertyChanged(nameof(CheckStepText));
            // Shows the fraction finished before the current step: step 3 of 5 gives 0.4.
            CheckProgress = (st.Index - 1) / (double)st.Total;
        });
        try
        {
            var check = new ConnectionCheck(CheckProbes, CheckPingInterval);
            var report = await Task.Run(() => check.RunAsync(
                adapter?.Gateway, wifi, adapter?.Mtu ?? 1500, dns, others, provider, skipped,
                progress, _checkCts.Token));
            _lastReport = report;
            // Stored both in the service and in the report store, so the hints and effect rows
            // that read LastConnectionReport see this report.
            _s.LastConnectionReport = report;
            _s.ConnectionStore.Save(report);

            // History gets an entry only when both directions measured a positive speed.
            if (report.Load is { Mbps: > 0 } down && report.LoadUp is { Mbps: > 0 } up)
            {
                _s.SpeedHistory.Add(new SpeedTestRecord(
                    report.AtUtc,
                    down.Mbps,
                    up.Mbps,
                    down.IdleMs > 0 ? down.IdleMs : null,
                    down.Server == up.Server ? down.Server : down.Server + " / " + up.Server,
                    GradeRank(down.Grade) >= GradeRank(up.Grade) ? down.Grade : up.Grade,
                    down.Grade,
                    up.Grade));
                RebuildHistory();
            }
            RebuildCheck();
            await RebuildLinkAsync();
            _shell.Status(Text.Of("Check.Done", Text.Of("Verdict." + report.Overall)));
        }
        catch (OperationCanceledException)
        {
            _shell.Status(Text.Of("Check.Cancelled"));
        }
        finally
        {
            IsChecking = false;
            CheckProgress = 0;
            _checkStep = Text.Empty;
            OnPropertyChanged(nameof(CheckStepText));
            _checkCts.Dispose();
            _checkCts = null;
        }
    }

    private CancellationTokenSource? _checkCts;

    /// <summary>Bufferbloat grades from best to worst: A+ is better than A, then B, C, D, F.</summary>
    private static int GradeRank(string grade) => Array.IndexOf(new[] { "A+", "A", "B", "C", "D", "F" }, grade);

    /// <summary>
    /// Builds the report text with the assembly version cut to three parts, such as "2.1.0",
    /// falling back to "1.0.0" when the version is missing.
    /// </summary>
    private void CopyCheck()
    {
        if (_lastReport is null) return;
        var text = ConnectionAnalysis.ToPlainText(_lastReport,
            typeof(DashboardViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            _s.Facts.WindowsName);
        // Stored before the clipboard call, so the text stays available even if setting the
        // clipboard throws.
        LastCopiedText = text;
        try
        {
            System.Windows.Clipboard.SetText(text);
            _shell.Status(Text.Of("Check.Copied"));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            _shell.Status(Text.Of("Check.CopyFailed"));
        }
    }

    internal string? LastCopiedText { get; private set; }
}
