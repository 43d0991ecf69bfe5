using System.IO;
using System.Text.Json;
using PelbeVan.Core.Services;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Games;

public sealed record GameMatch(string Id, string Name, string Exe, DateTime StartUtc, bool UserAdded);

/// <summary>Reports which user-added or curated catalog game is running. User add is an explicit
/// full-exe entry and wins over a catalog match.</summary>
public sealed class GameDetector
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// With a 3 s poll, the game must be missing on two polls in a row (about 6 s) before Stopped
    /// fires.
    /// </summary>
    public const int MissesBeforeStop = 2;

    private readonly IRunningProcesses _processes;
    private readonly Func<GameCatalog> _catalog;
    private readonly Func<IReadOnlyCollection<string>> _userGames;
    private int _misses;

    public GameDetector(IRunningProcesses processes, Func<GameCatalog> catalog,
                        Func<IReadOnlyCollection<string>> userGames)
    { _processes = processes; _catalog = catalog; _userGames = userGames; }

    public GameMatch? Current { get; private set; }
    public event Action<GameMatch>? Started;
    public event Action<GameMatch, DateTime>? Stopped;

    public void Poll(DateTime nowUtc)
    {
        IReadOnlyCollection<string> names;
        // If listing processes fails, this poll is skipped and no miss is counted.
        try { names = _processes.ExeNames(); } catch { return; }

        var current = Current;
        if (current is not null)
        {
            // Seeing the game again resets the miss count, so only consecutive misses end a
            // session.
            if (names.Contains(current.Exe, StringComparer.OrdinalIgnoreCase)) { _misses = 0; return; }
            if (++_misses < MissesBeforeStop) return;
            // Current is cleared before Stopped fires, so handlers already see no current game.
            Current = null; _misses = 0;
            Stopped?.Invoke(current, nowUtc);
            return;
        }

        // Detection runs only while no game is current. A second game started during a session is
        // not reported.
        var found = Find(names, nowUtc);
        if (found is null) return;
        Current = found; _misses = 0;
        Started?.Invoke(found);
    }

    private GameMatch? Find(IReadOnlyCollection<string> names, DateTime now)
    {
        // User-added games first: an explicit add always wins over a catalog guess.
        foreach (var exe in _userGames())
            if (names.Contains(exe, StringComparer.OrdinalIgnoreCase))
                return new("user:" + exe.ToLowerInvariant(), Path.GetFileNameWithoutExtension(exe), exe, now, true);

        var catalog = _catalog();
        // This picks the first catalog match in the order the process collection enumerates. With
        // several catalog games running, the choice is not fixed.
        foreach (var exe in names)
            if (catalog.GameForProcess(exe) is { } game)
                return new(game.Id, game.Name, exe, now, false);
        return null;
    }
}

// Stored at games.settings.json (legacy Mbit/s values migrate on load).
public sealed partial class GameSettings
{
    public const string FileName = "games.settings.json";
    public const int CurrentLeversConsent = 2;
    /// <summary>
    /// Property names are matched case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public bool ProfileEnabled { get; set; }
    public DateTime? ConsentUtc { get; set; }
    public bool PhoneEnabled { get; set; }
    public DateTime? PhoneConsentUtc { get; set; }
    public bool PcLevers { get; set; }
    public DateTime? LeversConsentUtc { get; set; }
    /// <summary>Lever semantics version the user consented to; versions below 2 are asked
    /// again (see <see cref="NeedsNewLeversConsent"/>).</summary>
    public int LeversConsentVersion { get; set; }

    /// <summary>True when lever consent was given under an older version and must be
    /// asked again.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsNewLeversConsent =>
        LeversConsentUtc is not null && LeversConsentVersion < CurrentLeversConsent;
    /// <summary>Hosted-egress levers. Ids in <see cref="NetLeverIds"/>. Never land in the
    /// Pending() reconciler (that set is validated against the tweak catalog).</summary>
    public bool NetLevers { get; set; }
    /// <summary>The hosted-egress consent clock.</summary>
    public DateTime? NetLeversConsentUtc { get; set; }
    public static readonly IReadOnlyList<string> NetLeverIds = ["net.upload", "net.updates"];
    public bool NetDscp { get; set; }
    public List<string> DisabledLevers { get; set; } = [];   // off-switches; empty = all on
    /// <summary>
    /// Ordinal comparison, so an id differing only in case counts as switched on.
    /// </summary>
    public bool IsLeverOn(string id) => !DisabledLevers.Contains(id, StringComparer.Ordinal);
    public bool FastCadence { get; set; } = true;
    public bool SummaryNotification { get; set; } = true;
    public List<GameLimit> LimitDuringGame { get; set; } = [];
    public List<string> UserGames { get; set; } = [];
    public List<string> BackgroundExceptions { get; set; } = [];

    public static GameSettings Load(string dataDir)
    {
        try
        {
            var file = Path.Combine(dataDir, FileName);
            // A missing, unreadable or corrupt file, or a null result, falls back to defaults. A
            // loaded file is passed through Normalized.
            return File.Exists(file)
                ? (System.Text.Json.JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(file), Json) ?? new()).Normalized()
                : new();
        }
        catch { return new(); }
    }
    public void Save(string dataDir) => DurableFile.WriteAllText(
        Path.Combine(dataDir, FileName), System.Text.Json.JsonSerializer.Serialize(Normalized(), Json));
    /// <summary>
    /// This is a JSON round-trip, so only serialized properties are copied. Mbps is dropped when it
    /// is zero.
    /// </summary>
    public GameSettings Clone() => System.Text.Json.JsonSerializer.Deserialize<GameSettings>(
        System.Text.Json.JsonSerializer.Serialize(this, Json), Json)!;
}
