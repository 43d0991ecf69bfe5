/*
 * Builds the home page's bindable state from four sources: live ping ticks, the running game
 * reported by GameHost, game-mode and lever status, and stored game sessions. Update turns the
 * monitor's recent ticks into the chart series, sparklines, gauge tiles and headline, and runs on
 * every tick while the page is visible. RefreshGame reloads the running game, the levers, the last
 * game, the week summary, the recent games list and the banner. It runs on show, on game-settings
 * changes and on host changes. Event handlers hand their work to Ui.Post. Both refresh paths end
 * by raising PropertyChanged with an empty name, which tells WPF bindings that every property may
 * have changed. The banner's choice of game rests on shared state in _chosenGame and
 * _selectedMyGame, plus the cached _bannerLast line.
 */
using System.IO;
using System.Windows.Media;
using PelbeVan.App.Infrastructure;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Games;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

public sealed class PlayViewModel : ObservableObject, IPage, IPageVisibility
{
    /// <summary>
    /// Every source the page reads comes through this bundle: the monitor, history, settings,
    /// license, frame stats and lever sources.
    /// </summary>
    private readonly AppServices _s;

    private readonly ShellViewModel _shell;
    /// <summary>
    /// OnShownAsync sets this and OnHidden clears it. Only the tick, state and host handlers check
    /// it; settings and license changes refresh even while the page is hidden.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Starts at Ranges[0], and the setter ignores null, so ChartWindow can always read Seconds
    /// from it.
    /// </summary>
    private RangeOption _range;
    /// <summary>
    /// The GameHost instance whose Changed event already has a handler, so a repeated show of the
    /// same instance does not attach a second one.
    /// </summary>
    private GameHost? _host;

    public PlayViewModel(AppServices services, ShellViewModel shell)
    {
        _s = services;
        _shell = shell;
        // ChartWindow reads Seconds from the selected option, and Update keeps that many trailing
        // points, so the two options cut the series to 60 or 600 points.
        Ranges = [new RangeOption(60, Loc.T("Play.Range1")), new RangeOption(600, Loc.T("Play.Range10"))];
        _range = Ranges[0];

        // RenderGate.Paused is checked inside the posted action, so it is read when the action
        // runs, not when the tick arrives.
        _s.Monitor.TickProduced += _ =>
        {
            if (_visible)
                Ui.Post(() => { if (!RenderGate.Paused) Update(); });
        };
        _s.Monitor.StateChanged += () => { if (_visible) Ui.Post(Update); };
        // Reloads the game data even while the page is hidden, so the page is current when it is
        // next shown.
        _s.GameSettingsChanged += () => Ui.Post(() =>
        {
            RefreshGame();
            OnPropertyChanged(string.Empty);
        });
        // Locked, LockText and the mode texts are read live from Games, so re-raising the bindings
        // is enough here.
        _s.License.StatusChanged += (_, _) => Ui.Post(() => OnPropertyChanged(string.Empty));

        // Moves the shell to the nav item whose page is GamesViewModel; First throws if no such
        // item exists.
        OpenGameSettingsCommand = new RelayCommand(() =>
            _shell.Selected = _shell.NavItems.First(n => n.Page is GamesViewModel));
        // Index 0 is the first session LoadLastGame reads, the one it shows as the last game; the
        // command can run only while HasLastGame is true.
        OpenReportCommand = new RelayCommand(() => OpenReport(0), () => HasLastGame);
        // Recent rows pass their index as the parameter; any parameter that is not an int opens
        // index 0.
        OpenRecentCommand = new RelayCommand(p => OpenReport(p is int i ? i : 0));
        // The report gets CloseReport as a callback, so it can hide itself through ShowingReport.
        Report = new GameReportViewModel(services, CloseReport);
    }

    /// <summary>
    /// Looked up again on every access and cast, so a nav list without a GamesViewModel page makes
    /// First throw.
    /// </summary>
    private GamesViewModel Games =>
        (GamesViewModel)_shell.NavItems.First(n => n.Page is GamesViewModel).Page;

    /// <summary>
    /// _visible is set before anything else, so the host handler attached below and the tick
    /// handler already pass their checks. RefreshGame runs before Update, so Update's closing
    /// notify-all also publishes the game state.
    /// </summary>
    public Task OnShownAsync()
    {
        _visible = true;
        _s.Monitor.SetLiveView(true);
        var host = GameHost.Instance;
        if (host is not null && host != _host)
        {
            _host = host;
            host.Changed += () => Ui.Post(() =>
            {
                if (_visible)
                {
                    RefreshGame();
                    OnPropertyChanged(string.Empty);
                }
            });
        }
        Games.OnShownAsync();
        RefreshGame();
        Update();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clearing the selection makes the banner fall back to the running or last game when the page
    /// is shown again; the banner is rebuilt only when something was actually chosen.
    /// </summary>
    public void OnHidden()
    {
        _visible = false;
        _s.Monitor.SetLiveView(false);
        if (_selectedMyGame is not null || _chosenGame is not null)
        {
            _selectedMyGame = null;
            _chosenGame = null;
            OnPropertyChanged(nameof(SelectedMyGame));
            RefreshBannerLast();
        }
    }

    public string GameName { get; private set; } = "";

    // Кэш строки баннера о последнем сеансе показанной игры: обновляется ТОЛЬКО в RefreshBannerLast,
    // а не из Update, который вызывается на каждом тике.
    private string _bannerLast = "";

    // Свои игры на Главной (недавние): список и ВЫБОР одной показать. null = запущенная или последняя,
    // иначе имя игры из списка. Уход с Главной сбрасывает выбор.
    public IReadOnlyList<MyGameRow> MyGames { get; private set; } = [];
    /// <summary>
    /// The chosen game's name, which BannerGame prefers. It survives reloads only while LoadMyGames
    /// still finds it in the list.
    /// </summary>
    private string? _chosenGame;

    private MyGameRow? _selectedMyGame;
    public bool HasMyGames => MyGames.Count > 0;

    /// <summary>
    /// The setter ignores unchanged and null values, so a null from the view leaves _chosenGame as
    /// it is; only OnHidden and LoadMyGames clear it. A real choice refreshes the banner, switches
    /// the shell to this page, closes any open report and re-raises all bindings.
    /// </summary>
    public MyGameRow? SelectedMyGame
    {
        get => _selectedMyGame;
        set
        {
            if (!Set(ref _selectedMyGame, value) || value is null)
                return;
            _chosenGame = value.Name;
            RefreshBannerLast();
            var navItem = _shell.NavItems.First(n => n.Page == this);
            if (_shell.Selected != navItem)
                _shell.Selected = navItem;
            if (ShowingReport)
                CloseReport();
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Builds at most six rows: the running game first with the live badge, then the first distinct
    /// game names found in up to 50 sessions, compared without case. For example, sessions A, a, B
    /// give rows A and B. The field is assigned directly so the setter's navigation and report
    /// closing do not fire; callers raise the notifications.
    /// </summary>
    private void LoadMyGames()
    {
        var list = new List<MyGameRow>();
        if (InGame)
            list.Add(new MyGameRow(GameName, GameIcon, "Good", Loc.T("Play.LiveBadgeShort")));

        foreach (var g in _s.History.GetGameSessions(50))
        {
            if (list.Count >= 6) break;
            if (list.Any(r => string.Equals(r.Name, g.Game, StringComparison.OrdinalIgnoreCase)))
                continue;
            // A session counts as trouble with any outage, loss of at least 1 %, or three or more
            // spikes. For example, LossPct 0.8 with 2 spikes is stable, and 3 spikes makes it
            // Warn. LoadLastGame and Recent use the same rule, and LoadWeek uses its inverse.
            var trouble = g.Outages > 0 || g.LossPct >= 1 || g.Spikes >= 3;
            list.Add(new MyGameRow(g.Game, GameIcons.For(g.Game), trouble ? "Warn" : "Good",
                Loc.T(trouble ? "Play.LastTrouble" : "Play.LastStable")));
        }

        MyGames = list;
        var picked = _chosenGame is null ? null
            : list.FirstOrDefault(r => string.Equals(r.Name, _chosenGame, StringComparison.OrdinalIgnoreCase));
        // If the chosen game dropped out of the list, the choice is forgotten, so the banner falls
        // back to the running or last game.
        if (picked is null) _chosenGame = null;
        _selectedMyGame = picked;
    }

    public IReadOnlyList<GaugeRow> Gauges { get; private set; } = [];

    // Четыре плитки «здоровья интернета»: пинг, джиттер, потери и FPS последней игры.
    // Цвет плитки (Good/Warn/Bad/Idle) — по порогам каждого показателя.
    private void BuildGauges(PingStats st)
    {
        // Only Good, Warn and Bad have verdicts of their own; Idle, Text and any other key get the
        // waiting text.
        string Verdict(string key) => Loc.T(key switch
        {
            "Good" => "Gauge.Good",
            "Warn" => "Gauge.Watch",
            "Bad" => "Gauge.Bad",
            _ => "Gauge.Waiting",
        });

        // answered is the number of replies. Ping needs at least one reply, jitter needs at least
        // two because it compares replies, and loss needs at least one sent probe.
        var answered = st.Sent - st.Lost;
        var pingKey = answered <= 0 ? "Idle" : st.AvgMs < ConnectionQuality.GoodPingMs ? "Good" : st.AvgMs < ConnectionQuality.FairPingMs ? "Warn" : "Bad";
        // Unlike the other bounds, the upper bound for Warn jitter is the literal 30 rather than a
        // ConnectionQuality constant.
        var jitterKey = answered <= 1 ? "Idle" : st.JitterMs < ConnectionQuality.GoodJitterMs ? "Good" : st.JitterMs < 30 ? "Warn" : "Bad";
        var lossKey = st.Sent <= 0 ? "Idle" : st.LossPercent < ConnectionQuality.GoodLossPct ? "Good" : st.LossPercent < ConnectionQuality.FairLossPct ? "Warn" : "Bad";

        // Fill is the value divided by a fixed scale, with no clamp here. For example, 75 ms gives
        // 0.5, 15 ms of jitter gives 0.4, and 0.9 % loss gives 0.2; larger values give fills above
        // 1.
        var gauges = new List<GaugeRow>
        {
            new(Loc.T("Stat.Ping"), Ping, Loc.T("Unit.Ms"),
               Fill: answered > 0 ? st.AvgMs / 150 : 0, StateKey: pingKey, Verdict: Verdict(pingKey), Sub: PingCaption),
            new(Loc.T("Stat.Jitter"), Jitter, Loc.T("Unit.Ms"),
               Fill: answered > 1 ? st.JitterMs / 37.5 : 0, StateKey: jitterKey, Verdict: Verdict(jitterKey), Sub: JitterCaption),
            new(Loc.T("Stat.Loss"), Loss, "%",
               Fill: st.Sent > 0 ? st.LossPercent / 4.5 : 0, StateKey: lossKey, Verdict: Verdict(lossKey), Sub: LossCaption),
        };
        // The FPS tile has a value only when the last game has a frame report, since LastAvg is
        // empty otherwise. LastAvg is parsed back with the culture it was formatted with, so "144"
        // gives a fill of 0.4.
        var fpsValue = HasLastGame && LastAvg.Length > 0;
        gauges.Add(new GaugeRow(Loc.T("Gauge.Fps"), fpsValue ? LastAvg : "—", "",
            Fill: fpsValue && double.TryParse(LastAvg, System.Globalization.NumberStyles.Number, Loc.Culture, out var fps) ? fps / 360 : 0,
            StateKey: fpsValue ? "Text" : "Idle",
            Verdict: fpsValue ? Loc.F("Gauge.Low1", LastLow1) : Loc.T("Gauge.Waiting"),
            Sub: Loc.T(fpsValue ? "Gauge.FpsSub" : "Gauge.FpsNone")));

        Gauges = gauges;
    }

    public string Headline { get; private set; } = "";
    public string HeadlineKey { get; private set; } = "Idle";
    public string Ping { get; private set; } = "—";
    public string Jitter { get; private set; } = "—";
    public string Loss { get; private set; } = "—";
    public string PingCaption { get; private set; } = "";
    public string JitterCaption { get; private set; } = "";
    public string LossCaption { get; private set; } = "";
    public IReadOnlyList<double?> PingSpark { get; private set; } = Array.Empty<double?>();
    public IReadOnlyList<double?> JitterSpark { get; private set; } = Array.Empty<double?>();

    private IReadOnlyList<double?> _series = Array.Empty<double?>();

    public IReadOnlyList<double?> Series
    {
        get => _series;
        private set => Set(ref _series, value);
    }

    /// <summary>
    /// Null points are gaps in the series, so data exists only if at least one point has a value.
    /// </summary>
    public bool HasData => _series.Any(v => v.HasValue);
    public DateTime? SeriesEnd { get; private set; }

    public string PhoneState => Games.PhoneStatusText;

    public IReadOnlyList<RangeOption> Ranges { get; }

    /// <summary>
    /// A changed range re-raises ChartWindow and reruns Update, which cuts the series to the new
    /// length.
    /// </summary>
    public RangeOption SelectedRange
    {
        get => _range;
        set
        {
            if (value is not null && Set(ref _range, value))
            {
                OnPropertyChanged(nameof(ChartWindow));
                Update();
            }
        }
    }

    public int ChartWindow => _range.Seconds;

    public bool InGame { get; private set; }
    public ImageSource? GameIcon { get; private set; }
    public bool HasGameIcon => GameIcon is not null;

    /// <summary>
    /// Takes the first character, uppercased in the UI culture; an empty name gives an empty
    /// string.
    /// </summary>
    public string GameInitial => GameName.Length <= 0 ? "" : GameName[..1].ToUpper(Loc.Culture);

    public ImageSource? Icon => GameIcon;
    public bool HasIcon => HasGameIcon;
    public string Initial => GameInitial;
    /// <summary>
    /// The elapsed time is computed when the property is read, so it advances only when bindings
    /// are re-raised, which Update does on each visible tick.
    /// </summary>
    public string HeroStatus => InGame
        ? Loc.F("Play.InGameFor", Durations.Of(DateTime.UtcNow - _gameStartUtc))
        : Headline;
    public string HeroBadge => InGame ? Durations.Of(DateTime.UtcNow - _gameStartUtc).ToString() : Headline;
    public string HeroStatusKey => InGame ? "Good" : HeadlineKey;
    public string HeroTitle => InGame ? GameName : Loc.T("Play.NoGame");

    /// <summary>
    /// Outside a game this shows the mode status. In a game with the mode on it shows how many
    /// levers are active, and falls back to the mode status when none are.
    /// </summary>
    public string HeroText
    {
        get
        {
            if (!InGame)
                return GameModeState;

            if (GameModeOn)
            {
                var n = Levers.Count(l => l.Active);
                return n > 0 ? Loc.F(n == 1 ? "Play.LeverActive1" : "Play.LeversActive", n) : GameModeState;
            }

            return Loc.T("Play.ModeOffInGame");
        }
    }

    // Какую игру показывает баннер: выбранную в «Своих играх», иначе запущенную, иначе последнюю сыгранную.
    private DateTime _gameStartUtc;

    /// <summary>
    /// Precedence is the chosen game, then the running game, then the last game; it is empty when
    /// none of these exist.
    /// </summary>
    public string BannerGame =>
        _chosenGame ?? (InGame ? GameName : LastGameName);

    /// <summary>
    /// The banner is live only when it shows the running game: either nothing is chosen or the
    /// choice matches GameName without regard to case.
    /// </summary>
    public bool BannerIsLive => InGame && (_chosenGame is null
        || string.Equals(_chosenGame, GameName, StringComparison.OrdinalIgnoreCase));

    // Обложка показанной игры.
    public Brush? BannerBrush { get; private set; }
    public bool BannerHasImage { get; private set; }

    public string BannerTitle => BannerGame is { Length: > 0 } name ? name : Loc.T("Play.NoGame");

    /// <summary>
    /// Live banners show the running time. A shown game that is not running says so. With no game
    /// at all, the tag shows the waiting text when locked and the headline otherwise.
    /// </summary>
    public string BannerTag => BannerIsLive
        ? Loc.F("Play.LiveTag", Durations.Of(DateTime.UtcNow - _gameStartUtc))
        : BannerGame is { Length: > 0 }
            ? Loc.T("Play.NotRunning")
            : Locked ? Loc.T("Gauge.Waiting") : Headline;

    public string BannerTagKey => BannerIsLive ? "Live" : "Idle";

    public string BannerLine
    {
        get
        {
            // Показанная игра не запущена - пишем, когда в неё играли и какой был пинг; иначе пинг и
            // текущее состояние. Кэш _bannerLast обновляется только в RefreshBannerLast: никакой
            // истории из этого геттера.
            var current = !BannerIsLive && BannerGame.Length > 0 && _bannerLast.Length > 0
                ? _bannerLast
                : Ping == "—" ? Headline : Loc.F("Play.BannerLine", Headline, Ping);
            // Returns empty rather than repeating the tag. When locked with no game, the tag is
            // the waiting text and the line would be the locked headline, so the line is hidden.
            return current == BannerTag || (Locked && current == Headline) ? "" : current;
        }
    }

    // Обложка показанной игры + её последний сеанс (когда, какой был пинг). Ходит в историю
    // (GetGameSessions(50)), поэтому вызывается не из Update.
    private void RefreshBannerLast()
    {
        var id = GameBanners.IdFor(BannerGame, _s.GameCatalog);
        BannerBrush = GameBanners.For(id);
        BannerHasImage = GameBanners.HasImage(id);
        _bannerLast = "";
        if (BannerGame.Length == 0)
            return;
        try
        {
            if (_s.History.GetGameSessions(50)
                    .FirstOrDefault(g => string.Equals(g.Game, BannerGame, StringComparison.OrdinalIgnoreCase))
                is { } s)
            {
                var when = When(s.StartUtc);
                _bannerLast = s.MedianMs is { } ping
                    ? Loc.F("Play.BannerLast", when, Math.Round(ping).ToString("0", Loc.Culture))
                    : Loc.F("Play.BannerLastNoPing", when);
            }
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    public string GameModeState => Games.StatusText;
    public string GameModeButton => Games.ProfileButtonText;
    public string GameModeBig => Loc.T(GameModeOn ? "Play.ModeActiveBig" : "Play.ActivateBig");

    /// <summary>
    /// Read from the settings on every access, so a settings change shows up as soon as bindings
    /// are re-raised.
    /// </summary>
    public bool GameModeOn => _s.GameSettings.ProfileEnabled;
    public string GameModeShort => InGame && GameModeOn
        ? Loc.F("Play.ModeOnFor", GameName)
        : Loc.T(GameModeOn ? "Play.ModeOn" : "Play.ModeOff");

    public RelayCommand ToggleGameModeCommand => Games.ToggleProfileCommand;
    public RelayCommand OpenGameSettingsCommand { get; }

    public string ProfileTitle => BannerGame is { Length: > 0 } name
        ? Loc.F("Play.ProfileTitle", name)
        : Loc.T("Play.Profile");

    public bool Locked => Games.Locked;
    public string LockText => Games.LockText;

    public IReadOnlyList<LeverRow> Levers { get; private set; } = [];

    public bool HasLevers => Levers.Count > 0;

    public string LeversTitle => Loc.T(InGame ? "Play.LeversTitle" : "Play.LeversIdleTitle");

    /// <summary>
    /// Empty outside a game, so the count appears only when InGame is true.
    /// </summary>
    public string LeversCount => !InGame ? ""
        : Levers.Count(l => l.Active).ToString("0", Loc.Culture);

    // Есть ли что показывать в недавних играх.
    public bool HasRecent => RecentGames.Count > 0;

    public string RecentTitle => Loc.T("Play.RecentTitle");

    public GameReportViewModel Report { get; }

    /// <summary>
    /// When set, RefreshGame uses this game and these levers instead of GameHost. A null Levers
    /// entry still falls back to ReadLevers.
    /// </summary>
    internal (GameMatch? Game, IReadOnlyList<LeverRow>? Levers)? PreviewForTests;

    public bool ShowingReport { get; private set; }

    /// <summary>
    /// The report loads before ShowingReport flips, so the view switches to data that is already
    /// loaded.
    /// </summary>
    private void OpenReport(int index)
    {
        Report.Load(index);
        ShowingReport = true;
        OnPropertyChanged(nameof(ShowingReport));
    }

    private void CloseReport()
    {
        ShowingReport = false;
        OnPropertyChanged(nameof(ShowingReport));
    }

    internal void RefreshForTests()
    {
        RefreshGame();
        Update();
    }

    /// <summary>
    /// Name, icon and start time are taken from the match only when the name differs or no icon is
    /// loaded; the same game keeps its current values. Each loader below has its own try block, so
    /// one failure leaves the others running and puts in the fallback shown. RefreshBannerLast runs
    /// last because BannerGame depends on InGame, GameName and LastGameName, and LoadMyGames may
    /// clear _chosenGame.
    /// </summary>
    private void RefreshGame()
    {
        var activeGame = PreviewForTests?.Game ?? GameHost.Instance?.InGame;
        InGame = activeGame is not null;
        if (activeGame is not null && (activeGame.Name != GameName || GameIcon is null))
        {
            GameName = activeGame.Name;
            _gameStartUtc = activeGame.StartUtc;
            GameIcon = GameIcons.For(activeGame.Name, activeGame.Exe);
        }
        else if (InGame) { /* иконка та же; продолжаю играть */ }
        else
        {
            GameName = "";
            GameIcon = null;
        }

        try { Levers = PreviewForTests?.Levers ?? ReadLevers(InGame && GameHost.Instance?.Active is not null); }
        catch (Exception ex) { App.LogError(ex); Levers = []; }
        try { LoadLastGame(); }
        catch (Exception ex) { App.LogError(ex); HasLastGame = false; }
        try { LoadWeek(); }
        catch (Exception ex) { App.LogError(ex); HasWeek = false; }
        try { LoadMyGames(); }
        catch (Exception ex) { App.LogError(ex); MyGames = []; }
        RefreshBannerLast();
    }

    /// <summary>
    /// There are two modes. With an active match, the rows show frame-stats status and the host's
    /// lever results, and pending actions are used only when neither produced a row. Otherwise the
    /// rows give a planned or off state for each of the four PC levers.
    /// </summary>
    private IReadOnlyList<LeverRow> ReadLevers(bool active)
    {
        var rows = new List<LeverRow>();
        if (active)
        {
            var host = GameHost.Instance;
            var match = host?.Active;
            if (match is not null && _s.GameSettings.PcLevers)
            {
                var rec = _s.FrameStats.Get(match.Id);
                if (rec.LeversOff)
                    rows.Add(new LeverRow("", Loc.T("Play.LeversRemovedTitle"),
                        Loc.T(rec.LeversOffReason == "worse" ? "Play.LeversRemovedWorse" : "Play.LeversRemovedNoGain"), false));
                else if (!_s.FrameStats.LeversAllowed(match.Id))
                    rows.Add(new LeverRow("", Loc.T("Play.LeversBaselineTitle"),
                        Loc.F("Play.LeversBaseline", Math.Min(rec.Sessions.Count(s => !s.Levers) + 1, GameStatsStore.BaselineNeeded), GameStatsStore.BaselineNeeded), false));
            }
            foreach (var r in host?.LeverResults ?? [])
            {
                rows.Add(new LeverRow("",
                    Loc.T($"Lever.{r.Id}.Title"),
                    r.Reason?.ToString() is { Length: > 0 } reason ? reason : Loc.T($"Lever.{r.Id}.Desc"),
                    r.Status is Core.Games.LeverStatus.Applied or Core.Games.LeverStatus.AlreadyInPlace));
            }
            if (rows.Count > 0)
                return rows;

            if (_s.Display.Pending)
                rows.Add(new LeverRow("\uE7F4", Loc.T("Lever.Display"), Loc.T("Lever.DisplayDetail"), true));
            if (_s.Nvidia.Pending)
                rows.Add(new LeverRow("\uE950", Loc.T("Lever.Nvidia"), Loc.F("Lever.NvidiaDetail", GameName), true));

            var levers = _s.Levers.Pending();
            if (levers.Contains("sys.powerplan"))
                rows.Add(new LeverRow("\uE7E8", Loc.T("Lever.Power"), Loc.T("Lever.PowerDetail"), true));
            if (levers.Contains("sys.gamedvr") || levers.Contains("sys.gamemode"))
                rows.Add(new LeverRow("\uE7FC", Loc.T("Lever.Windows"), Loc.T("Lever.WindowsDetail"), true));

            var procs = _s.Background.Pending();
            if (procs.Count > 0)
            {
                // Names the first two processes without extension and counts the rest. For
                // example, four processes give "a, b +2".
                var names = string.Join(", ", procs.Take(2).Select(Path.GetFileNameWithoutExtension)) +
                            (procs.Count > 2 ? " +" + (procs.Count - 2) : "");
                rows.Add(new LeverRow("\uE753", Loc.T("Lever.Background"), Loc.F("Lever.BackgroundDetail", names), true));
            }
            return rows;
        }

        // A lever shows as planned only if the mode is on, PC levers are enabled and that lever's
        // own switch is on.
        var modeOn = GameModeOn && _s.GameSettings.PcLevers;
        string State(string id) => Loc.T(modeOn && _s.GameSettings.IsLeverOn(id) ? "Lever.Planned" : "Lever.Off");
        rows.Add(new LeverRow("", Loc.T("Lever.Display"), State("pc.display"), false));
        rows.Add(new LeverRow("", Loc.T("Lever.Nvidia"), State("pc.nvidia"), false));
        rows.Add(new LeverRow("", Loc.T("Lever.Power"), State("pc.power"), false));
        rows.Add(new LeverRow("", Loc.T("Lever.Background"), State("pc.background"), false));
        return rows;
    }

    /// <summary>
    /// Reads four sessions: all of them become recent rows, and the first is treated as the last
    /// game. With no sessions only HasLastGame changes, and the other Last values keep what they
    /// held.
    /// </summary>
    private void LoadLastGame()
    {
        var sessions = _s.History.GetGameSessions(4);
        RecentGames = sessions.Select(Recent).ToList();
        var last = sessions.FirstOrDefault();
        HasLastGame = last is not null;
        if (last is null) return;
        LastGameName = last.Game;
        LastIcon = GameIcons.For(last.Game);
        LastPing = last.MedianMs is { } m ? Math.Round(m).ToString("0", Loc.Culture) : "—";
        LastGame = Loc.F("Play.LastGame", last.Game, last.StartUtc.ToLocalTime().ToString("g", Loc.Culture), GameHost.SummaryText(last));
        LastGameWhen = When(last.StartUtc) + " · " + Durations.Of(last.Duration);
        LastSummary = GameHost.SummaryText(last);

        var trouble = last.Outages > 0 || last.LossPct >= 1 || last.Spikes >= 3;
        var report = _s.FrameStats.ReportAt(last.StartUtc, trouble);
        (HasLastVerdict, LastVerdictValue, LastVerdictTitle, LastVerdictText, LastVerdictKey)
            = GameReportViewModel.VerdictParts(report);
        // Bars need both reference values to be positive, so Ratio never divides by zero below.
        HasLastBars = report?.RefLow1Fps is > 0 and var low1 && report.RefAvgFps is > 0 and var avg;
        if (report is not null)
        {
            LastLow1 = Math.Round(report.Session.Low1Fps).ToString("0", Loc.Culture);
            LastAvg = Math.Round(report.Session.AvgFps).ToString("0", Loc.Culture);
            if (HasLastBars)
            {
                // Ratio divides the reference by the larger of the pair. For reference 100 and
                // session 80, the ratio is 1 and the fill is 0.8. For session 120, the ratio is
                // 0.83 and the fill is 1.
                LastLow1Ratio = Ratio(report.RefLow1Fps!.Value, report.Session.Low1Fps);
                LastAvgRatio = Ratio(report.RefAvgFps!.Value, report.Session.AvgFps);
                LastLow1Fill = Ratio(report.Session.Low1Fps, report.RefLow1Fps!.Value);
                LastAvgFill = Ratio(report.Session.AvgFps, report.RefAvgFps!.Value);
            }
        }
        else
        {
            LastLow1 = "";
            LastAvg = "";
        }
    }

    private RecentGameRow Recent(GameSummary g, int index)
    {
        var trouble = g.Outages > 0 || g.LossPct >= 1 || g.Spikes >= 3;
        var (has, value, title, text, key) = GameReportViewModel.VerdictParts(_s.FrameStats.ReportAt(g.StartUtc, trouble));
        var ping = g.MedianMs is { } m ? Math.Round(m).ToString("0", Loc.Culture) + " " + Loc.T("Unit.Ms") : "";
        return new RecentGameRow(index, g.Game, GameIcons.For(g.Game),
            When(g.StartUtc) + " · " + Durations.Of(g.Duration),
            has ? value : "", key, ping, has ? title + " · " + text : "");
    }

    /// <summary>
    /// Clamped to 0.05–1, so a bar never disappears entirely; a zero reference with a zero session
    /// divides zero by zero, which gives NaN.
    /// </summary>
    private static double Ratio(double reference, double session) =>
        Math.Clamp(reference / Math.Max(reference, session), 0.05, 1);

    /// <summary>
    /// Works in local time and shows Today or Yesterday when it applies, otherwise the short date,
    /// always followed by the short time.
    /// </summary>
    internal static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var day = local.Date == DateTime.Today ? Loc.T("Common.Today")
            : local.Date == DateTime.Today.AddDays(-1) ? Loc.T("Common.Yesterday")
            : local.ToString("d", Loc.Culture);
        return day + ", " + local.ToString("t", Loc.Culture);
    }

    public string LastGame { get; private set; } = "";
    public string LastGameWhen { get; private set; } = "";
    public string LastVerdictValue { get; private set; } = "";
    public string LastVerdictTitle { get; private set; } = "";
    public string LastVerdictText { get; private set; } = "";
    public string LastVerdictKey { get; private set; } = "Idle";
    public string LastLow1 { get; private set; } = "";
    public string LastAvg { get; private set; } = "";
    public string LastSummary { get; private set; } = "";
    public string LastGameName { get; private set; } = "";
    public string LastPing { get; private set; } = "—";
    public string WeekGames { get; private set; } = "0";
    public string WeekPlayTime { get; private set; } = "—";
    public string WeekPing { get; private set; } = "—";
    public string WeekStableText { get; private set; } = "—";
    public IReadOnlyList<DayBar> WeekDays { get; private set; } = [];
    public IReadOnlyList<RecentGameRow> RecentGames { get; private set; } = [];
    public bool HasLastGame { get; private set; }
    public bool HasLastVerdict { get; private set; }
    public bool HasLastBars { get; private set; }
    public double LastLow1Ratio { get; private set; }
    public double LastAvgRatio { get; private set; }
    public RelayCommand OpenReportCommand { get; }
    public RelayCommand OpenRecentCommand { get; }
    public ImageSource? LastIcon { get; private set; }
    public bool LastHasIcon => LastIcon is not null;
    public string LastInitial => LastGameName.Length <= 0 ? "" : LastGameName[..1].ToUpper(Loc.Culture);
    public double LastLow1Fill { get; private set; }
    public double LastAvgFill { get; private set; }
    public bool HasWeek { get; private set; }
    public double WeekStable { get; private set; }

    /// <summary>
    /// Covers the last seven local days including today, counting only sessions of at least one
    /// minute among the 300 read. The ping is the middle of the sorted medians, the upper one for
    /// even counts: [20, 30, 40, 50] gives 40.
    /// </summary>
    private void LoadWeek()
    {
        var today = DateTime.Today;
        var from = today.AddDays(-6);
        var games = _s.History.GetGameSessions(300)
            .Where(g => g.Duration >= TimeSpan.FromMinutes(1) && g.StartUtc.ToLocalTime().Date >= from)
            .ToList();

        HasWeek = games.Count > 0;
        WeekGames = games.Count.ToString(Loc.Culture);
        WeekPlayTime = HasWeek
            ? Durations.Of(TimeSpan.FromMinutes(Math.Round(games.Sum(g => g.Duration.TotalMinutes)))).ToString() : "—";
        var pings = games.Where(g => g.MedianMs is not null).Select(g => g.MedianMs!.Value).OrderBy(v => v).ToList();
        WeekPing = pings.Count > 0 ? Math.Round(pings[pings.Count / 2]).ToString("0", Loc.Culture) : "—";
        var stable = games.Count(g => g.Outages == 0 && g.LossPct < 1 && g.Spikes < 3);
        // The stable share uses the inverse of the trouble rule. For example, 3 stable out of 4
        // gives 0.75 and "75 %".
        WeekStable = HasWeek ? (double)stable / games.Count : 0;
        WeekStableText = HasWeek ? Math.Round(WeekStable * 100).ToString("0", Loc.Culture) + " %" : "—";

        var per = Enumerable.Range(0, 7).Select(i => from.AddDays(i))
            .Select(d => (date: d, min: games.Where(g => g.StartUtc.ToLocalTime().Date == d).Sum(g => g.Duration.TotalMinutes))).ToList();
        // Bars scale to the busiest day, with a floor of one minute as divisor, and any non-zero
        // day gets at least 0.06. For example, 120 and 30 minutes give 1 and 0.25, and 3 minutes
        // rises from 0.025 to 0.06.
        var max = Math.Max(1d, per.Max(p => p.min));
        WeekDays = per.Select(p => new DayBar(Loc.Culture.DateTimeFormat.GetAbbreviatedDayName(p.date.DayOfWeek),
            p.min <= 0 ? 0 : Math.Max(0.06, p.min / max), p.date == today,
            p.date.ToString("dddd d", Loc.Culture) + " · " + (p.min <= 0 ? "—" : Durations.Of(TimeSpan.FromMinutes(Math.Round(p.min))).ToString()))).ToList();
    }

    /// <summary>
    /// Recomputes every live value from the monitor's recent ticks on each call and ends by
    /// re-raising all bindings, so it must run on the UI side, where the handlers post it.
    /// </summary>
    private void Update()
    {
        var now = DateTime.UtcNow;
        var ticks = _s.Monitor.Recent();
        var q = LiveQuality.Evaluate(ticks, now);

        var best = LiveQuality.BestSeries(ticks);
        Series = best.TakeLast(ChartWindow).ToList();
        SeriesEnd = ticks.Count > 0 ? ticks[^1].TimeUtc.ToLocalTime() : null;

        // The sparkline always uses the last 60 points, whatever chart range is selected.
        PingSpark = best.TakeLast(60).ToList();
        var jitter = new List<double?>();
        var spark = PingSpark;
        for (var i = 1; i < spark.Count; i++)
        {
            // The jitter sparkline has one point fewer than the ping sparkline, and a gap on
            // either side gives null. For example, [20, 25, null, 30] gives [5, null, null].
            double? delta = spark[i] is { } a && spark[i - 1] is { } b ? Math.Abs(a - b) : null;
            jitter.Add(delta);
        }
        JitterSpark = jitter;

        var st = q.Stats;
        var answers = st.Sent - st.Lost;
        Ping = answers <= 0 ? "—" : Math.Round(st.AvgMs).ToString("0", Loc.Culture);
        Jitter = answers <= 1 ? "—" : st.JitterMs.ToString("0.0", Loc.Culture);
        Loss = st.Sent <= 0 ? "—" : st.LossPercent.ToString("0.#", Loc.Culture);
        PingCaption = answers > 0 ? Loc.F("Dash.PingCaption", st.MinMs, st.MaxMs) : "";
        JitterCaption = Loc.T("Dash.JitterCaption");
        LossCaption = st.Sent > 0 ? Loc.F("Dash.LossCaption", st.Lost, st.Sent) : "";
        // Runs after the texts above, because the gauge rows copy Ping, Jitter, Loss and their
        // captions.
        BuildGauges(st);

        // Checked in order: the feature lock first, then a monitor pause, then no network; only
        // after these does the quality key pick the headline.
        if (!_s.Features.Allows(Feature.GameProfile))
        {
            Headline = Loc.T("Play.Locked");
            HeadlineKey = "Idle";
        }
        else if (_s.Monitor.Pause != PauseReason.None)
        {
            Headline = Loc.T("Play.Paused");
            HeadlineKey = "Idle";
        }
        else if (_s.Monitor.State == MonitorState.NoNetwork)
        {
            Headline = Loc.T("Play.NoNetwork");
            HeadlineKey = "Bad";
        }
        else
        {
            (Headline, HeadlineKey) = q.Key switch
            {
                "Good" => (Loc.T("Play.Ready"), "Good"),
                "Warn" => (Loc.F("Play.Watch", Loc.T(q.TextKey)), "Warn"),
                "Bad" => (Loc.F("Play.Problem", Loc.T(q.TextKey)), "Bad"),
                _ => (Loc.T("Play.Waiting"), "Idle")
            };
        }

        OnPropertyChanged(string.Empty);
    }
}
