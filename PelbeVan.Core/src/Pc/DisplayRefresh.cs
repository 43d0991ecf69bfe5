using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Pc;

/// <summary>
/// The <c>pc.display</c> lever: for the session only, the screen holding the game runs at the highest
/// refresh rate it offers at its current resolution, and is put back afterwards.
/// </summary>
/// <remarks>
/// What was there before is written to <c>game.display.json</c> before the switch, so an unclean exit
/// is restored on the next run. The switch is dynamic (never written to the registry).
/// </remarks>
public sealed class DisplayRefresh
{
    public const string StateFileName = "game.display.json";
    public const string Id = "pc.display";

    /// <summary>What the last raise did, as the session screen reports it.</summary>
    public enum Outcome { Switched, ExclusiveFullscreen, AlreadyAtMax, Unavailable, NotApplied }

    private readonly IDisplayModes _modes;
    private readonly Func<string, IDisplayModes>? _forDevice;
    private readonly IGameScreen? _screen;
    private readonly string _statePath;
    private readonly object _gate = new();

    public DisplayRefresh(IDisplayModes modes, string dataDir,
        Func<string, IDisplayModes>? forDevice = null, IGameScreen? screen = null)
    {
        _modes = modes;
        _forDevice = forDevice;
        _screen = screen;
        _statePath = Path.Combine(dataDir, StateFileName);
    }

    /// <summary>A raised refresh rate is still owed back.</summary>
    public bool Pending => File.Exists(_statePath);

    /// <summary>The recorded switch: the screen (null = primary), its resolution, the rate before and the rate set.</summary>
    private sealed record State(string? Device, int Width, int Height, int OriginalHz, int SetHz);

    public LeverResult RaiseFor(SessionContext ctx)
    {
        lock (_gate)
        {
            try
            {
                // A switch still owed from an earlier round goes back first, so its original is not lost.
                if (Pending && RestoreCore().Status == LeverStatus.Failed)
                    return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));

                string? device = null;
                try { device = _screen?.DeviceOfForegroundWindow(ctx.GamePids); } catch { }
                if (_forDevice is null) device = null;
                var modes = ModesOf(device);

                DisplayMode current, desktop;
                IReadOnlyList<DisplayMode> all;
                try { current = modes.Current(); desktop = modes.Desktop(); all = modes.Modes(); }
                catch { return LeverResult.Skip(Id, Text.Of("Lever.Reason.DisplayUnavailable")); }
                if (current.Width <= 0 || current.Height <= 0 || current.Hz <= 0)
                    return LeverResult.Skip(Id, Text.Of("Lever.Reason.DisplayUnavailable"));
                // The game holds the screen in a mode of its own: switching would fight it.
                if (current != desktop)
                    return LeverResult.Skip(Id, Text.Of("Lever.Reason.ExclusiveFullscreen"));

                var max = all.Where(m => m.Width == current.Width && m.Height == current.Height)
                    .Select(m => m.Hz).DefaultIfEmpty(0).Max();
                if (max <= current.Hz)
                    return LeverResult.Already(Id, Text.Of("Lever.Reason.DisplayMax"));

                // Durable before the switch: a crash in between still restores.
                var state = new State(device, current.Width, current.Height, current.Hz, max);
                LeverStateFile.Save(_statePath, state);
                var set = false;
                try { set = modes.SetFrequency(max) && modes.Current() == current with { Hz = max }; } catch { }
                if (set) return LeverResult.Ok(Id);
                // Not switched: put back whatever moved and forget the record once the screen is back.
                RestoreCore();
                return LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed"));
            }
            catch { return LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed")); }
        }
    }

    /// <summary>Puts the recorded rate back. Gone when done (or when the user changed the screen
    /// meanwhile); Failed keeps the record for the next try.</summary>
    public LeverResult Restore()
    {
        lock (_gate)
        {
            try { return RestoreCore(); }
            catch { return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending")); }
        }
    }

    private LeverResult RestoreCore()
    {
        var state = Load();
        if (state is null)
        {
            // An unreadable record is dropped: nothing it names can be trusted.
            LeverStateFile.Delete(_statePath);
            return LeverResult.Already(Id);
        }
        var modes = ModesOf(state.Device);
        DisplayMode current;
        try { current = modes.Current(); }
        catch { return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending")); }
        // Only the mode this lever set is put back; any other mode is the user's own choice.
        if (current == new DisplayMode(state.Width, state.Height, state.SetHz))
        {
            var back = false;
            try { back = modes.SetFrequency(state.OriginalHz) && modes.Current().Hz == state.OriginalHz; } catch { }
            if (!back) return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));
        }
        LeverStateFile.Delete(_statePath);
        return LeverResult.Gone(Id);
    }

    private IDisplayModes ModesOf(string? device) =>
        device is not null && _forDevice is not null ? _forDevice(device) : _modes;

    private State? Load() =>
        LeverStateFile.Load<State>(_statePath, out _) is { Width: > 0, Height: > 0, OriginalHz: > 0 and < 1000, SetHz: > 0 and < 1000 } s
        && (s.Device is null || s.Device.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase))
            ? s : null;
}
