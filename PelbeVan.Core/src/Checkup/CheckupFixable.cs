namespace PelbeVan.Core.Checkup;

/// <summary>
/// IDs whose change from ToDo to closed counts as a fix: a fixed list plus every
/// game advice and game id.
/// </summary>
public static class CheckupFixable
{
    static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        "pc.display-wiring", "pc.display-cable", "pc.display-refresh", "pc.power-saver",
        "pc.hybrid-gpu", "pc.ram-profile", "pc.gpu-driver", "pc.hags", "pc.capture",
        "pc.background", "pc.startup", "pc.disk-space", "net.link", "net.router",
        "net.queue.down", "net.queue.up", "net.dns", "net.mtu",
    };

    /// <summary>
    /// Exact ids and both prefixes match ignoring case. For example, "GAME.x" matches but "games.x"
    /// does not. A null id throws at StartsWith.
    /// </summary>
    public static bool Is(string id) =>
        Ids.Contains(id) ||
        id.StartsWith("GameAdvice.", StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith("game.", StringComparison.OrdinalIgnoreCase);
}
