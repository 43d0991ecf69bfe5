namespace PelbeVan.Core.Pc;

/// <summary>
/// Which monitor holds the game window.
/// </summary>
public interface IGameScreen
{
    /// <summary>
    /// Screen with the foreground game window (matched by <paramref name="gamePids"/>), in the form
    /// <c>\\.\DISPLAY{n}</c>. <c>null</c> if it is unknown.
    /// </summary>
    string? DeviceOfForegroundWindow(IReadOnlyCollection<int> gamePids);
}
