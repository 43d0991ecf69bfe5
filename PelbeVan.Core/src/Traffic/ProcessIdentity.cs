namespace PelbeVan.Core.Traffic;

/// <summary>One running process, as the directory sees it.</summary>
public sealed record ProcessEntry(int Pid, string Name, string ImagePath);

/// <summary>What a row in the screen stands for. One process is usually one app, but svchost.exe
/// is many services sharing one binary, so a service host is named after the services it runs.
/// Rows are keyed by Key and named by DisplayName.</summary>
public sealed record AppIdentity(string Key, string DisplayName, string? ImagePath, AppKind Kind)
{
    /// <summary>The binary's file name for a program row — what a BLOCK rule names, since the
    /// rule layer blocks executables, not PIDs. Null for other rows.</summary>
    public string? ExeName => Kind == AppKind.Program && ImagePath is { } p ? Path.GetFileName(p)
                            : Kind == AppKind.Program && Key.EndsWith(".exe") ? Key
                            : null;
}

/// <summary>PID → identity, cached, refreshed off the tick on miss or age. Pure: every source of
/// truth (process table, service table, image info) comes in through IProcessDirectory.</summary>
public sealed class ProcessCatalog
{
    /// <summary>The "whole machine" bucket: PIDs 0 (the idle pseudo-process) and 4 (System).</summary>
    public static readonly AppIdentity WindowsSystem = new("system", "Windows", null, AppKind.System);

    private readonly IProcessDirectory _dir;
    /// <summary>
    /// Guarded by _gate; entries are overwritten on every sweep and pruned only in RefreshCore.
    /// </summary>
    private readonly Dictionary<int, AppIdentity> _byPid = [];
    /// <summary>
    /// Replaced with a new set, never mutated, so a caller holding an older set keeps a consistent
    /// view.
    /// </summary>
    public IReadOnlySet<int> LivePids { get; private set; } = new HashSet<int>();
    /// <summary>
    /// Null results are cached too, so a path whose description can't be read is not asked for
    /// again.
    /// </summary>
    private readonly Dictionary<string, string?> _descriptions = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastRefresh;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();

    public ProcessCatalog(IProcessDirectory directory, Func<DateTime>? clock = null)
    {
        _dir = directory;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>The identity for a PID, falling back to a bare "PID n" row when it can't be named.</summary>
    public AppIdentity Resolve(int pid)
    {
        lock (_gate)
            return ResolveCore(pid);
    }

    /// <summary>Identifies a PID the directory might not have seen yet — a connection appearing
    /// between ticks, named before any screen asked, so a block can't slip into the gap.</summary>
    public void Learn(int pid)
    {
        // PIDs up to 4 are never cached here; 0 and 4 always resolve to WindowsSystem.
        if (pid <= 4)
            return;
        lock (_gate)
        {
            if (_byPid.ContainsKey(pid))
                return;
            ProcessEntry? e;
            try { e = _dir.Lookup(pid); }
            catch { e = null; }
            if (e is null)
                return;
            IReadOnlyDictionary<int, IReadOnlyList<string>> services = new Dictionary<int, IReadOnlyList<string>>();
            // The service table is fetched only for svchost, the one case Identify uses it. If
            // fetching fails, the host is named as a plain program.
            if (string.Equals(Path.GetFileName(e.ImagePath ?? e.Name + ".exe"), "svchost.exe",
                              StringComparison.OrdinalIgnoreCase))
                try { services = _dir.Services(); } catch { }
            _byPid[pid] = Identify(e, services);
        }
    }

    private AppIdentity ResolveCore(int pid)
    {
        if (pid == 0 || pid == 4)
            return WindowsSystem;
        if (_byPid.TryGetValue(pid, out var cached))
            return cached;
        // Miss — very likely a connection opened after the last sweep, or before the first one.
        // One forced refresh covers that; a PID still unknown after it is gone or never named.
        if (_clock() - _lastRefresh >= TimeSpan.FromSeconds(1))
            RefreshCore();
        if (!_byPid.TryGetValue(pid, out cached))
            return new("pid:" + pid, "PID " + pid, null, AppKind.Program);
        return cached;
    }

    public bool IsKnown(int pid)
    {
        lock (_gate)
            return pid == 0 || pid == 4 || _byPid.ContainsKey(pid);
    }

    /// <summary>Re-enumerates now — for before a kill, where "not found" must be a verdict on the
    /// present process table rather than on an old cache.</summary>
    public void Refresh()
    {
        lock (_gate)
            RefreshCore();
    }

    /// <summary>Bounds the cache: pruned only past the live set, so a still-running process's
    /// identity is never dropped under it.</summary>
    private const int CacheLimit = 4096;

    private void RefreshCore()
    {
        // The timestamp is set before the sweep so a failing directory also counts toward the
        // one-second throttle.
        _lastRefresh = _clock();
        IReadOnlyList<ProcessEntry> entries;
        try { entries = _dir.Snapshot(); }
        catch { return; }                       // a failed sweep keeps the last good cache
        IReadOnlyDictionary<int, IReadOnlyList<string>> services;
        try { services = _dir.Services(); }
        catch { services = new Dictionary<int, IReadOnlyList<string>>(); }
        var live = new HashSet<int>();
        foreach (var e in entries)
        {
            live.Add(e.Pid);
            // An existing entry is overwritten, so a reused PID takes the new process's identity.
            _byPid[e.Pid] = Identify(e, services);
        }
        LivePids = live;
        // Only PIDs absent from this sweep are removed, so with more than 4096 live processes the
        // cache stays above the limit.
        if (_byPid.Count > CacheLimit)
            foreach (var gone in _byPid.Keys.Where(k => !live.Contains(k)).ToList())
                _byPid.Remove(gone);
    }

    private AppIdentity Identify(ProcessEntry p, IReadOnlyDictionary<int, IReadOnlyList<string>> services)
    {
        if (p.Pid == 0 || p.Pid == 4)
            return WindowsSystem;
        // Lowercased so the Key of every instance of one binary compares equal whatever its
        // casing.
        var exe = (p.ImagePath is { Length: > 0 } path ? Path.GetFileName(path) : p.Name + ".exe").ToLowerInvariant();
        if (exe == "svchost.exe" && services.TryGetValue(p.Pid, out var names) && names.Count > 0)
        {
            // A shared host: every service running in this instance shares its network activity.
            var label = names[0] + (names.Count == 1 ? "" : " (+" + (names.Count - 1) + ")");
            return new("svc:" + names[0].ToLowerInvariant(), label, p.ImagePath, AppKind.Service);
        }
        string? description = null;
        if (p.ImagePath is { Length: > 0 } img && !_descriptions.TryGetValue(img, out description))
        {
            try { description = _dir.FileDescription(img); } catch { description = null; }
            _descriptions[img] = description;
        }
        // A blank or missing description falls back to the process name.
        var name = !string.IsNullOrWhiteSpace(description) ? description!.Trim() : p.Name;
        return new(exe, name, p.ImagePath, AppKind.Program);
    }
}
