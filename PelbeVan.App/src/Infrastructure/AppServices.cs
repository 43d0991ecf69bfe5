using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Live;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;
using PelbeVan.Core.Games;
using PelbeVan.Core.Phone;
using PelbeVan.Core.Pc;
using PelbeVan.Core.Wifi;
using PelbeVan.Core.Gpu;
using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Frames;
using PelbeVan.Core.Tweaks;
using PelbeVan.Core.Updates;
using PelbeVan.Core.Licensing;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// Composition root. Everything stateful the app uses is built here, once, from
/// the config file.
///
/// For tests, pass fakes through the internal constructor.
/// </summary>
public sealed class AppServices : IDisposable
{
    private readonly string _dataDir;
    private readonly SystemNetworkState? _netState;
    private readonly HttpClient _licenseHttp;

    public ISystemFacts Facts { get; }
    public IRegistry Registry { get; }
    public IShell Shell { get; }
    public ChangeJournal Journal { get; }
    public TweakService Tweaks { get; }
    public DnsService Dns { get; }
    public PingMonitor Ping { get; }
    public ISpeedTestProvider Speed { get; }
    public SpeedTestUsage SpeedUsage { get; }
    public SpeedTestHistory SpeedHistory { get; }

    /// <summary>The speed-test standing disclosure was acknowledged - once for
    /// the machine, rather than being asked before every run.</summary>
    public bool SpeedConsentRemembered { get; private set; }

    public void RememberSpeedConsent()
    {
        // Set before saving, so a failed save still counts for the rest of this run.
        SpeedConsentRemembered = true;
        try { PelbeVanSettings.SaveSetting(_dataDir, "speedTestConsent", JsonValue.Create(true)); }
        catch (Exception ex) { App.LogError(ex); }
    }
    public UpdateService Updates { get; }

    /// <summary>
    /// Where a downloaded installer is staged - under the data folder.
    /// </summary>
    public string UpdateDirectory => Path.Combine(_dataDir, "updates");
    public string DataDir => _dataDir;

    /// <summary>
    /// Saves one machine-wide setting. Logged, never thrown - a Settings toggle
    /// must not crash the run it is toggling.
    /// </summary>
    public void SaveSetting(string key, JsonNode? value)
    {
        try { PelbeVanSettings.SaveSetting(_dataDir, key, value); }
        catch (Exception ex) { App.LogError(ex); }
    }
    public LicenseService License { get; }
    public PelbeVanSettings Settings { get; }
    public FeatureGate Features { get; }

    /// <summary>
    /// Changes take effect at once - saving them also applies them to the monitor.
    /// </summary>
    public MonitorSettings MonitorSettings { get; private set; }

    public void SaveMonitorSettings(MonitorSettings s)
    {
        // The normalized copy is what gets stored, saved and applied.
        MonitorSettings = s.Normalized();
        try { MonitorSettings.Save(_dataDir); }
        catch (Exception ex) { App.LogError(ex); }
        // Applied even when the save failed, so the running monitor matches what the user chose.
        Monitor.ApplySettings(MonitorSettings);
    }
    public HistoryStore History { get; }
    public LiveMonitor Monitor { get; }
    /// <summary>One shared copy, not one per page, so the threshold state survives
    /// navigating away from and back to Dashboard.</summary>
    public AlertPolicy Alerts { get; }
    public StartupTask Startup { get; }
    public ProcessCatalog Catalog { get; }
    public TrafficMeter Traffic { get; }
    public DataUsageMeter DataUsage { get; }
    public AppLimiter Limiter { get; }
    public WindowsUpdateLimit WuLimit { get; }
    public LimitList LimitList { get; private set; } = new();

    public void SaveLimitList(LimitList l)
    {
        // Only the normalized copy is kept and saved. Nothing here passes it to Limiter.
        LimitList = l.Normalized();
        try { LimitList.Save(_dataDir); }
        catch (Exception ex) { App.LogError(ex); }
    }

    public GameCatalog GameCatalog { get; set; }
    public GameSettings GameSettings { get; private set; }
    public RegionProbe Regions { get; }
    public GameDetector Detector { get; }
    public IWifiReader Wifi { get; }
    public PhoneFirewall PhoneFirewall { get; }
    public GameLevers Levers { get; }
    public BackgroundEco Background { get; }
    public DisplayRefresh Display { get; }
    public PcProbe PcProbe { get; }
    /// <summary>Makes the one <see cref="IFrameSource"/> a game run uses - one per
    /// detected game, not one for the whole window. Default is the ETW source.</summary>
    public Func<IFrameSource> NewFrameSource { get; }
    public IGpuLoad GpuLoad { get; }
    public Func<string,    IReadOnlyList<int>> GamePids { get; }
    public GameStatsStore FrameStats { get; }
    public NvidiaLevers Nvidia { get; }

    /// <summary>Undoes what the last game run changed - the display's mode,
    /// background apps, the priority class and the power plan, the NVIDIA driver
    /// profile, any per-app traffic limit - and waits for any of it still
    /// running. Exiting a game the normal way restores too; this covers the ones
    /// that do neither, and is what leaves a run out of a settings restore's way.
    /// Each piece can only go back to what was captured.
    /// <param name="includeArmed">
    /// also restore what is merely armed when a game is detected. The
    /// startup sweep and clearing data pass <see langword="false"/>: neither
    /// has detected any game, so it must leave an armed session armed.
    /// </param>
    /// </summary>
    public async Task RestoreGameSessionAsync(bool includeArmed = true)
    {
        using var gate = RestoreGate();
        bool acquired = false;
        // A wait that times out after 2 minutes leaves acquired false. The restore then goes ahead
        // anyway, just without holding the gate.
        try { acquired = gate != null && gate.WaitOne(TimeSpan.FromMinutes(2)); }
        catch (Exception ex) { App.LogError(ex); }   // an abandoned wait "owns" it - proceed without
        if (gate != null && !acquired) App.LogError(new TimeoutException(
            "Game restore: another restore still running after 2 min; continuing."));
        // Each restore step below sits in its own try, so a throw from one piece is logged and the
        // remaining pieces are still put back. The gate is released only when this call acquired
        // it. Releasing a count it never took would push the semaphore past its maximum of 1,
        // which throws SemaphoreFullException.
        try
        {
        try { if (Display.Pending) Display.Restore(); }
        catch (Exception ex) { App.LogError(ex); }

        // Pending() is queried before restoring, so a run that changed no background apps skips
        // the restore call.
        try { if (Background.Pending().Count > 0) await Background.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        // An ARMED run changed only settings, so it can be kept across relaunches - useful
        // when it was armed for a session started from a game's own launcher, where the app
        // cannot catch the game. The startup sweep and data removal pass false so nothing a
        // prompt was never asked about is undone; once a game has been played (or skipped)
        // both go ahead.
        bool armedToo = includeArmed || !GameSettings.ProfileEnabled || !GameSettings.PcLevers;
        try { if (armedToo && Nvidia.Pending) await Nvidia.DisarmAsync(null); }
        catch (Exception ex) { App.LogError(ex); }

        try { if (armedToo && GpuPref.Pending) await GpuPref.DisarmAsync(null); }
        catch (Exception ex) { App.LogError(ex); }

        try { if (Levers.Pending().Count > 0) await Levers.RevertAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        // Called unconditionally, since session limits are removed whatever else the run did.
        try { await Limiter.RemoveSessionLimitsAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        try { if (UploadGuard.Pending) await UploadGuard.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        try { if (Delivery.Pending) await Delivery.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        try { if (Dscp.Pending) await Dscp.RestoreAsync(); }
        catch (Exception ex) { App.LogError(ex); }

        // The session name must match the one EtwFrameSource is built with below, or this stops
        // nothing. A failure here is not logged.
        try { PelbeVan.Core.Frames.EtwFrameSource.StopSession("PelbeVan-Frames"); } catch { }

        // Close the auto-disarm window - but never out from under a run that is still
        // pending (Yes armed it with no game: the restore above deliberately skipped
        // it for that case, and this must not erase the only record that restore has).
        try { if (!GameSessionPending) await GameCleanup.DisarmAsync(); }
        catch (Exception ex) { App.LogError(ex); }
        }
        finally            { if (acquired) { try { gate.Release(); } catch { } } }
    }

    /// <summary>
    /// There is unrestored state - a run, settings changed and not yet put back,
    /// or a per-app limit still in force. Nothing may resolve the game
    /// prompt while this holds, however the repeat is reached, and closing the
    /// main window must keep the app until it has.
    /// </summary>
    public bool GameSessionPending =>
        Display.Pending
        || Background.Pending().Count > 0
        || Levers.Pending().Count > 0
        || UploadGuard.Pending
        || Delivery.Pending
        || Dscp.Pending                               // QoS marking rules
        || Limiter.Current().Any(l => l.Session);

    /// <summary>One cross-process lock for the whole restore. Single-instance is
    /// user+integrity scoped (a standard-user console run is a second instance), so
    /// an in-process semaphore cannot stop a tray/UI restore racing a console one
    /// over the same journals. Global\ crosses sessions.</summary>
    private static Semaphore? RestoreGate()
    {
        // The initial and maximum count are both 1, so only one restore runs at a time across all
        // processes. If the named semaphore already exists, these counts are ignored and the
        // existing one is opened.
        try { return new Semaphore(1, 1, @"Global\PelbeVan.GameRestore"); }
        catch { return null; }   // name denied - run unguarded rather than not at all
    }

    /// <summary>The run-once entry that relaunches the app to undo a game session
    /// a crash left behind; armed before a lever writes, disarmed once nothing is pending.</summary>
    public GameCleanupTask GameCleanup { get; }

    /// <summary>The most recent Network diagnostics report - scored, and recorded
    /// to history when it completed. <see langword="null"/> until the first run.</summary>
    public ConnectionReport? LastConnectionReport { get; set; }

    /// <summary>Where the last diagnostics report is kept between launches, so the
    /// dashboard card does not have to wait out a fresh speed test to say something.
    /// Set by <see cref="AppServices"/>; nothing else constructs this.</summary>
    public ConnectionReportStore? ConnectionStore { get; private set; }

    /// <summary>The persisted baseline store - the pre-change report, kept
    /// separately from the last report so re-enabling a customized tweak can
    /// offer the network comparison again.</summary>
    public ConnectionReportStore? BeforeStore { get; private set; }

    /// <summary>The persisted baseline - not the one in memory - is what the
    /// dashboard and the diagnostics comparison card read, so both hold right
    /// after a restart and once the record has aged out.</summary>
    public ConnectionReport? BeforeReport { get; private set; }
    public DateTimeOffset BaselineSavedUtc { get; private set; }

    /// <summary>Stores the current result as the pre-change baseline - called
    /// once, before the first context-changing optimisation is applied.</summary>
    public void SaveBaseline()
    {
        var last = LastConnectionReport;
        // Without a report there is nothing to compare against, so no baseline is stored. Each
        // call otherwise replaces the previous baseline, both in memory and on disk.
        if (last == null) return;
        BeforeReport = last;
        BaselineSavedUtc = DateTimeOffset.UtcNow;
        BeforeStore?.Save(last);
    }
    public CheckupHistory CheckupHistory { get; private set; }

    /// <summary>The hardware/software readout - no measurement, no egress, no
    /// privilege.</summary>
    public PcCheckupProbe CheckupProbe { get; private set; }

    /// <summary>Clock-based thermal-throttle heuristic fed by Frames while a game
    /// is running and read again right after it exits.</summary>
    public ThrottleWatch? Throttle { get; private set; }

    /// <summary>Reads a game's own config file (only ones the user chose with
    /// "Add game") for video-mode advice in the checkup. Capped; a missing or
    /// unreadable file is just "no data".</summary>
    public Func<GameConfigFile, string?> GameConfigReader { get; private set; } = _ => null;

    public IStartupSource? StartupSource { get; private set; }
    public StartupControl? StartupControl { get; private set; }

    /// <summary>The last peak thermal-throttle read (both axes) - fills the
    /// checkup's unmeasured item after a game; cleared when a new game starts.</summary>
    public ThrottleSummary? LastThrottle { get; set; }

    // ---- Boost levers ----
    public GpuPreferenceLever GpuPref { get; }
    public ISessionAccount SessionAccount { get; }
    public IExePathSource? ExePaths { get; }
    public UploadGuardLever UploadGuard { get; }
    public DeliveryLever Delivery { get; }
    public DscpLever Dscp { get; }
    public WifiLever WifiLever { get; }

    public void SaveGameSettings(GameSettings s)
    {
        // The event below fires even when the save fails, so listeners re-apply from the in-memory
        // settings.
        GameSettings = s.Normalized();
        try { GameSettings.Save(_dataDir); }
        catch (Exception ex) { App.LogError(ex); }
        GameSettingsChanged?.Invoke();
    }

    /// <summary>Raised when game settings are saved, so dependent pieces (the
    /// phone dashboard, which PhoneHost starts or stops from it) re-apply now
    /// instead of at the next restore.</summary>
    public event Action? GameSettingsChanged;

    /// <summary>
    /// Turns the phone dashboard off and reports whether it was on, so a restore
    /// that removed its firewall rule does not leave the option claiming it runs.
    /// </summary>
    public bool TurnPhoneOffAfterRestore()
    {
        // Already off means no save and no event. The clone leaves the current GameSettings
        // untouched until SaveGameSettings swaps it in.
        if (!GameSettings.PhoneEnabled) return false;
        var s = GameSettings.Clone();
        s.PhoneEnabled = false;
        SaveGameSettings(s);
        return true;
    }

    /// <summary>
    /// Creates every component but starts nothing - building them runs no commands
    /// and opens the network only when the user asks.
    /// </summary>
    /// <param name="dataDir">Override for tests.</param> 
    internal AppServices(
        ISystemFacts facts,
        IRegistry registry,
        IShell shell,
        ChangeJournal journal,
        string? licensePath = null,
        string? dataDir = null,
        ISpeedTestProvider? speed = null,
        HttpMessageHandler? updateHandler = null,
        IPinger? pinger = null,
        INetworkState? network = null,
        ITrafficSource? traffic = null,
        IProcessDirectory? processes = null,
        IAdapterCounters? adapterCounters = null,
        IRunningProcesses? running = null,
        ITcpTimer? tcpTimer = null,
        IWifiReader? wifi = null,
        IProcessEco? eco = null,
        IDisplayModes? display = null,
        Func<bool?>? onBattery = null,
        Func<IFrameSource>? frames = null,          // tests supply a fake - the ETW source needs real Windows
        IGpuLoad? gpuLoad = null,
        Func<string, IReadOnlyList<int>>? gamePids = null,
        INvidiaDrs? nvidia = null)
    {
        _dataDir = dataDir ?? DataDirectory;

        // Settings come from the embedded defaults merged with the data folder's file.
        Settings = LoadSettings(_dataDir);
        SpeedUsage = new SpeedTestUsage(
            Path.Combine(_dataDir, "speedtest-usage.json"));
        SpeedHistory = new SpeedTestHistory(Path.Combine(_dataDir, "speedtest-history.json"));
        // Taken from the merged settings, so a saved acknowledgement survives relaunches.
        SpeedConsentRemembered = Settings.SpeedTestConsent;
        Facts = facts;
        Registry = registry;
        Shell = shell;
        Journal = journal;

        var cfg = LicensingConfig.Default;
        // Only license calls use this client. Its 20-second timeout bounds each licensing request.
        _licenseHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _licenseHttp.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        License = new LicenseService(
            new KeygenClient(_licenseHttp, cfg),
            new LicenseStore(
                licensePath ?? Path.Combine(_dataDir, "license.dat"),
                new DpapiProtector()),
            new WindowsHardwareProbe(registry, shell),
            cfg);
        // The status is read on every check, so the gate follows license changes without being
        // rebuilt.
        Features = new FeatureGate(() => License.Status);

        Tweaks = new TweakService(registry, shell, facts, journal) { Gate = Features };
        Dns = new DnsService(registry, shell, facts, journal) { Gate = Features };

        Ping = new PingMonitor(90);
        MonitorSettings = MonitorSettings.Load(_dataDir);
        // The lambda reads the MonitorSettings property on each call, so a retention change saved
        // later applies without rebuilding the store.
        History = new HistoryStore(HistoryStore.DefaultPath(_dataDir))
        {
            RetentionDays = () => MonitorSettings.RetentionDays,
        };
        var quarantined = History.QuarantinedFile;
        if (quarantined != null)
            App.LogError(new InvalidDataException(
                $"Monitoring history unreadable, set aside: {quarantined}"));
        // A state object is created only when none is injected, so Dispose disposes only what this
        // class built.
        _netState = network == null ? new SystemNetworkState() : null;
        Monitor = new LiveMonitor(pinger ?? new IcmpPinger(), network ?? _netState, History, MonitorSettings);
        Alerts = new AlertPolicy(
            Path.Combine(_dataDir, "alerts-state.json"));
        Startup = new StartupTask(shell, journal, Path.Combine(_dataDir, "tmp"));
        GameCleanup = new GameCleanupTask(shell, _dataDir, Path.Combine(_dataDir, "tmp"));
        Catalog = new ProcessCatalog(processes ?? new WindowsProcessDirectory());
        Traffic = new TrafficMeter(traffic ?? new EtwTrafficSource("PelbeVan-Network"), Catalog);
        // History must exist before Traffic, since each completed minute is written into it.
        Traffic.MinuteCompleted += History.RecordAppMinutes;
        DataUsage = new DataUsageMeter(adapterCounters ?? new SystemAdapterCounters(), History);
        Limiter = new AppLimiter(shell, journal);
        WuLimit = new WindowsUpdateLimit(registry, journal);
        LimitList = LimitList.Load(_dataDir);

        GameCatalog = GameCatalog.Load(_dataDir);
        GameSettings   = GameSettings.Load(_dataDir);
        Regions = new RegionProbe(tcpTimer);
        // The lambdas read the current GameCatalog and GameSettings, so replacing either one is
        // seen at the next detection without a new detector.
        Detector = new GameDetector(
            running ?? new SystemRunningProcesses(),
            () => GameCatalog,
            () => GameSettings.UserGames);
        Wifi = wifi ?? new WlanWifiReader();
        PhoneFirewall = new PhoneFirewall(shell, journal);
        Levers = new GameLevers(Tweaks, _dataDir, registry, shell);
        Background = new BackgroundEco(eco ?? new WindowsProcessEco(), _dataDir);
        var modes = display ?? new WindowsDisplayModes();
        // A test that supplies its own display also gets empty or absent Windows-only sources: no
        // DXGI adapters, no exe paths, no startup list, no CPU perf, and no game config reads.
        var isDefaultDisplay = display == null;
        Display = isDefaultDisplay
            ? new DisplayRefresh(modes, _dataDir, d => new WindowsDisplayModes(d),
                new WindowsGameScreen())
            : new DisplayRefresh(modes, _dataDir);
        PcProbe = new PcProbe(registry, shell, facts, modes, onBattery,
            isDefaultDisplay ? new DxgiGpuAdapters() : null);
        // Laptop knowledge feeds the safety gate, but the quick probe reads
        // registry/CIM values - read at most once, and only when a tweak asks
        // for the context, never during construction.
        bool? laptop = null; bool laptopRead = !isDefaultDisplay;
        Tweaks.Context = () =>
        {
            if (!laptopRead) { laptopRead = true; try { laptop = PcProbe.ReadQuick().IsLaptop; } catch { laptop = null; } }
            // The most recent measured line rate, when positive, lets the tweak
            // VARIANT steer toward high-throughput settings on a proven link.
            double? line = SpeedHistory.Items.FirstOrDefault()?.DownMbps;
            // Zero, negative or missing speeds all become null. For example, a last run of 0 Mbps
            // gives no line rate, while 480 Mbps passes through as 480.
            return new PcNetContext(laptop, facts.LogicalCores, line > 0 ? line : null);
        };

        SessionAccount = new WindowsSessionAccount();
        GpuPref = new GpuPreferenceLever(registry, SessionAccount, _dataDir);
        ExePaths = isDefaultDisplay ? new NtExePathSource() : null;
        UploadGuard = new UploadGuardLever(shell, facts, journal, _dataDir);
        Delivery = new DeliveryLever(registry, journal, _dataDir);
        Dscp = new DscpLever(shell, journal, _dataDir);
        WifiLever = new WifiLever(facts);

        CheckupProbe = isDefaultDisplay
            ? new PcCheckupProbe(registry)
            : new PcCheckupProbe(registry, new NoOutputs(), new NoEdid(),
                new NoStartup(), () => null);
        Throttle = new ThrottleWatch(isDefaultDisplay ? null : new NoCpuPerf());
        GameConfigReader = isDefaultDisplay
            ? f => GameConfigAdvice.ReadText(f)
            : _ => null;
        StartupSource = isDefaultDisplay ? new WindowsStartupSource() : new NoStartup();
        StartupControl = new StartupControl(registry, journal, null, facts, SessionAccount)
        { Gate = Features };

        // seeded from the last run on disk, so the dashboard card has something to
        // say before the user re-tests.
        ConnectionStore = new ConnectionReportStore(_dataDir, "connection.last.json");
        LastConnectionReport = ConnectionStore.Load();
        BeforeStore = new ConnectionReportStore(_dataDir, "connection.before.json");
        BeforeReport = BeforeStore.Load();                 // null = no baseline yet
        // The baseline time comes from the file's last-write time. If the report loaded but the
        // file is gone, BaselineSavedUtc stays at its default.
        try
        {
            var beforePath = Path.Combine(_dataDir, "connection.before.json");
            if (BeforeReport != null && File.Exists(beforePath))
                BaselineSavedUtc = File.GetLastWriteTimeUtc(beforePath);
        }
        catch { BeforeReport = null; }   // an absent baseline is not an errored one
        CheckupHistory = new CheckupHistory(_dataDir);

        // Tests supply their own frame source / GPU counter; the default reads
        // ETW and PDH counters on a supported Windows.
        NewFrameSource = frames ?? (() => new EtwFrameSource("PelbeVan-Frames"));
        GpuLoad = gpuLoad ?? new PdhGpuLoad();
        GamePids = gamePids ?? PelbeVan.Core.Frames.GamePids.Of;
        FrameStats = new GameStatsStore(_dataDir);
        Nvidia = new NvidiaLevers(nvidia ?? new NvapiDrs(), _dataDir);

        Speed = speed ?? SpeedTestProviders.Create(Settings, UserAgent);
        // Falls back to the built-in feed when the setting is absent or HttpsOrNull yields null.
        var feed = PelbeVanSettings.HttpsOrNull(Settings.UpdateFeedUrl)
                   ?? new Uri("https://downloads.example/releases.json");
        // A null or empty host list falls back to the single built-in host.
        var hosts = Settings.UpdateHosts is { Length: > 0 } h
            ? h : new[] { "downloads.example" };
        Updates = new UpdateService(
            new UpdateOptions { FeedUri = feed, AllowedHosts = hosts },
            updateHandler, UserAgent);
    }

    public static string UserAgent =>
        "PelbeVan/" + (typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>
    /// Machine-wide data: the license record, the game catalog, the change
    /// journal and per-app limit state.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelbeVan");

    /// <summary>The pre-rename data folder, migrated on startup.</summary>
    public static string LegacyDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulsar");

    public static AppServices Create()
    {
        // An existing install keeps its language, navigation memory and
        // license - before ANYTHING resolves the data folder.
        DataMigration.Migrate(LegacyDataDirectory, DataDirectory);

        // Returns the existing folder when it is already there. Hardening then runs on every
        // elevated launch; a standard run keeps what the folder's parent grants.
        Directory.CreateDirectory(DataDirectory);
        var facts = new WindowsSystemFacts();
        // Failing to restrict the folder is logged, not fatal.
        if (facts.IsAdministrator && !DataFolderSecurity.Harden(DataDirectory))
            App.LogError(new InvalidOperationException(
                "Unable to restrict write access to " + DataDirectory));
        // The journal lives in the machine-wide folder, beside the other records it tracks.
        return new AppServices(facts, new WindowsRegistry(), new WindowsShell(),
                               new ChangeJournal(Path.Combine(DataDirectory, "journal.json")));
    }

    /// <summary>
    /// Settings Defaults() call this (safe off-UI) so the document opens in
    /// the right language instead of flashing English then switching. It runs
    /// before <see cref="Create"/>, so it migrates first: an upgrade keeps its language.
    /// </summary>
    public static string ReadSavedLanguage()
    {
        DataMigration.Migrate(LegacyDataDirectory, DataDirectory);
        return LoadSettings(DataDirectory).Language;
    }

    /// <summary>
    /// The embedded defaults merged with the data folder's <c>pelbevan.settings.json</c> -
    /// the defaults alone when there is none or it will not read.
    /// </summary>
    private static PelbeVanSettings LoadSettings(string dataDir)
    {
        var settings = new PelbeVanSettings();
        try
        {
            // Embedded defaults first, then the data folder's file merged over them.
            using var stock = typeof(AppServices).Assembly
                .GetManifestResourceStream("PelbeVan.settings.json");
            if (stock != null)
            {
                using var reader = new StreamReader(stock);
                // A null parse keeps the previous value.
                settings = PelbeVanSettings.Parse(reader.ReadToEnd()) ?? settings;
            }
            // settings already holds the embedded defaults before the user file is read. A throw
            // while reading that file falls back to those defaults, not to a bare new instance.
            var path = DataMigration.FindSettingsFile(dataDir);
            if (path != null)
                settings = settings.MergedWith(PelbeVanSettings.Parse(File.ReadAllText(path)));
        }
        catch { /* unreadable config path: fall back to defaults */ }
        return settings;
    }

    /// <summary>
    /// Traffic and Monitor both write into History, so they are disposed before it. _licenseHttp is
    /// created here and is disposed here too.
    /// </summary>
    public void Dispose()
    {
        Traffic.Dispose();
        Monitor.Dispose();
        History.Dispose();
        _netState?.Dispose();
        Ping.Dispose();
        Speed.Dispose();
        Updates.Dispose();
        _licenseHttp.Dispose();
    }
    // ---- empty PC-level sources, used when a test supplies its own display ----
    private sealed class NoOutputs : IGpuOutputs
    { public IReadOnlyList<GpuOutputs>? List() => null; }

    private sealed class NoEdid : IMonitorEdid
    { public byte[]? Primary() => null; }

    private sealed class NoStartup : IStartupSource
    { public IReadOnlyList<StartupEntry>? List() => null; }

    private sealed class NoCpuPerf : ICpuPerf
    { public CpuPerfSample? Sample() => null; public void Dispose() { } }
}
