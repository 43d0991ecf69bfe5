using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using PelbeVan.App.Infrastructure;
using PelbeVan.App.ViewModels;
using PelbeVan.App.Views;
using PelbeVan.Core.Configuration;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Services;

namespace PelbeVan.App;

/// <summary>
/// The program: error log, start sequence (language, splash, services, tray and live host, shell,
/// main window, first-run onboarding) and the exit that puts everything back.
/// Closing the main window only hides it; the tray menu's Quit ends the program.
/// </summary>
public partial class App : Application
{
    private static readonly object LogGate = new();
    private static ErrorLog? _log;

    private AppServices? _services;
    private LiveHost? _live;
    private ShellViewModel? _shell;
    private MainWindow? _main;
    private bool _exited;

    /// <summary>
    /// Appends an error to errors.log in the data folder (rotated to errors.1.log and errors.2.log).
    /// Callable from any thread and before any service exists; never throws.
    /// </summary>
    public static void LogError(Exception ex)
    {
        try
        {
            lock (LogGate)
            {
                _log ??= new ErrorLog(Path.Combine(AppServices.DataDirectory, "errors.log"));
                _log.Write(ex.ToString());
            }
        }
        catch
        {
            // The log is the last resort: nothing is left to report its own failure to.
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception ex) LogError(ex); };
        TaskScheduler.UnobservedTaskException += (_, a) => { LogError(a.Exception); a.SetObserved(); };
        // Logoff or shutdown: put the game levers and limits back like Quit does.
        SessionEnding += (_, _) => ExitCleanly();

        SplashWindow? splash = null;
        try
        {
            // ReadSavedLanguage migrates the old data folder first, so an upgrade opens in its language.
            try { Languages.Apply(AppServices.ReadSavedLanguage()); }
            catch (Exception ex) { LogError(ex); }
            HighContrast.Attach(Resources);

            splash = new SplashWindow();
            splash.Show();
            splash.Step(0.1, Loc.T("Splash.Services"));
            await splash.RenderedAsync();

            // Builds every service but starts nothing; safe off the UI thread.
            _services = await Task.Run(AppServices.Create);
            splash.Step(0.45, Loc.T("Splash.Monitor"));

            // LiveHost first: it creates GameHost.Instance (and PhoneHost.Instance), which the Games and
            // Play pages read in their constructors. Its start also runs the sweep of a crashed game
            // session (RestoreGameSessionAsync(false)) that GameHost waits for.
            _live = new LiveHost(_services, ShowMain, ShowLive, Quit);
            _live.Start(checkLicense: true, phone: true);
            splash.Step(0.7, Loc.T("Splash.Pages"));

            _shell = new ShellViewModel(_services);
            _main = new MainWindow(_shell);
            MainWindow = _main;
            splash.Step(1, Loc.T("Splash.Ready"));

            await splash.MinimumElapsedAsync();
            _main.Show();
            await splash.CloseSmoothlyAsync();
            splash = null;

            await _shell.InitializeAsync();
            ShowOnboardingOnce();
        }
        catch (Exception ex)
        {
            LogError(ex);
            splash?.Close();
            // Without services or a shell there is nothing to show; say so and end.
            if (_shell is null)
            {
                MessageBox.Show(ex.Message, "PelbeVan", MessageBoxButton.OK, MessageBoxImage.Error);
                Quit();
            }
        }
    }

    /// <summary>The first-run tour, shown once; the settings file remembers it.</summary>
    private void ShowOnboardingOnce()
    {
        if (_services is null || _shell is null || _main is null || OnboardingDone(_services.DataDir)) return;
        var w = new OnboardingWindow(_shell) { Owner = _main };
        w.ShowDialog();
        _services.SaveSetting(OnboardingKey, JsonValue.Create(true));
        if (w.ActivateRequested) _shell.ShowAccount();
    }

    private const string OnboardingKey = "onboardingDone";

    private static bool OnboardingDone(string dataDir)
    {
        try
        {
            var path = DataMigration.FindSettingsFile(dataDir);
            if (path is null) return false;
            var node = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            return node?[OnboardingKey] is JsonValue v && v.TryGetValue(out bool done) && done;
        }
        catch { return false; }
    }

    /// <summary>Opens the main window (from the tray) and brings it to the front.</summary>
    private void ShowMain()
    {
        if (_main is null) return;
        if (!_main.IsVisible) _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private void ShowLive()
    {
        ShowMain();
        _shell?.ShowLive();
    }

    /// <summary>The tray's Quit: puts back what the game levers changed, then ends.</summary>
    private void Quit()
    {
        ExitCleanly();
        Shutdown();
    }

    private void ExitCleanly()
    {
        if (_exited) return;
        _exited = true;
        if (_main is not null) _main.AllowClose = true;
        try { _live?.Dispose(); } catch (Exception ex) { LogError(ex); }
        try { _services?.Dispose(); } catch (Exception ex) { LogError(ex); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Shutdown from elsewhere (the updater starting the installer) still disposes.
        ExitCleanly();
        base.OnExit(e);
    }

    private static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Logged and swallowed: a failing handler must not take the tray, the levers and their undo down.
        LogError(e.Exception);
        e.Handled = true;
    }
}
