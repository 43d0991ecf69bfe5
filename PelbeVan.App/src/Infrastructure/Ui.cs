using System.Windows;
using System.Windows.Threading;

namespace PelbeVan.App.Infrastructure;

/// <summary>Hands work to the UI thread without waiting for it.</summary>
public static class Ui
{
    /// <summary>
    /// Queues the action on the application's dispatcher; with no application (tests, a console run) it
    /// runs inline, and once the dispatcher is shutting down it is dropped. Never blocks the caller.
    /// </summary>
    public static void Post(Action action)
    {
        var d = Application.Current?.Dispatcher;
        if (d is null) { action(); return; }
        if (d.HasShutdownStarted) return;
        d.BeginInvoke(DispatcherPriority.Normal, action);
    }
}

/// <summary>
/// Pauses page rendering while a game owns the screen and the main window is not in front, so charts
/// and gauges cost nothing during play.
/// </summary>
public static class RenderGate
{
    public static bool Paused { get; private set; }

    /// <summary>Raised on every flip of <see cref="Paused"/>.</summary>
    public static event Action? Changed;

    /// <summary>Raised when rendering runs again after a pause.</summary>
    public static event Action? Resumed;

    /// <summary>Recomputes the gate; called by the game host and the main window's activation changes.</summary>
    public static void Update()
    {
        // GameHost may call from a pool thread; the windows are read on the UI thread.
        var d = Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess()) { Ui.Post(Update); return; }

        var main = Application.Current?.MainWindow;
        var windowInFront = main is { IsVisible: true, IsActive: true } && main.WindowState != WindowState.Minimized;
        var paused = GameHost.Instance?.InGame is not null && !windowInFront;
        if (paused == Paused) return;
        Paused = paused;
        Changed?.Invoke();
        if (!paused) Resumed?.Invoke();
    }
}
