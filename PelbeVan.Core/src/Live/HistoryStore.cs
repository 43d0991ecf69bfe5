/*
 * Keeps a local SQLite history of probe round-trip samples, events, per-app bytes, daily adapter
 * usage, Wi-Fi signal and game sessions. Callers queue data into in-memory buffers guarded by one
 * lock, and Flush moves each batch into the database under a second lock in one transaction. After
 * each write Flush folds sealed minutes of samples into minute rows and sealed hours of minutes
 * into hour rows, with a watermark in the meta table recording progress. It also runs retention
 * and size trimming at most hourly. Queries pick a storage tier from the window length and merge
 * rows that have not yet been flushed or rolled up.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Live;

/// <summary>
/// Long-term local history in SQLite: per-second samples, minute and hour aggregates, events,
/// per-app bytes, daily usage per adapter, Wi-Fi signal and game sessions. One file per instance.
///
/// <para><b>Writes.</b> Incoming data is buffered in memory and written in one transaction per
/// flush; sealed minutes and hours are aggregated afterwards.</para>
///
/// <para><b>Resilience.</b> A database that will not open, fails its integrity check or was
/// written by a newer schema is moved aside and a fresh one takes its place.</para>
/// </summary>
public sealed class HistoryStore : IDisposable
{
    /// <summary>
    /// Must equal the number of entries in Migrations: Migrate runs Migrations[v] for every v from
    /// the stored user_version up to this value.
    /// </summary>
    public const int SchemaVersion = 3;
    public const string FolderName = "history";
    public const string FileName = "live.db";

    /// <summary>Pending-tick cap; beyond it the oldest pending ticks are dropped.</summary>
    private const int MaxPendingTicks = 20000;
    /// <summary>
    /// Bucket widths in Unix milliseconds; every stored time column holds milliseconds from Ms, so
    /// floor division by these gives minute and hour starts.
    /// </summary>
    private const long MinuteMs = 60_000;
    private const long HourMs = 3_600_000;

    /// <summary>
    /// Full database path. The same file is opened again by each call to Open, because connections
    /// are created per operation and never kept.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Time source for aggregation sealing, maintenance timing and tier selection. Quarantine file
    /// stamps use DateTime.UtcNow instead.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Where both locks are held in the code shown (the Flush error path and GetTargetStats), _db
    /// is taken first and _buf second.
    /// </summary>
    private readonly object _db = new();          // serialises all database access
    private readonly object _buf = new();         // guards the pending buffer only
    /// <summary>
    /// The pending collections are swapped for new ones in Flush rather than cleared, so producers
    /// can keep adding while the database write runs outside _buf.
    /// </summary>
    private List<LiveTick> _pendingTicks = new();
    /// <summary>
    /// Keyed by event id, so re-recording an event before a flush keeps only its latest state.
    /// </summary>
    private Dictionary<string, LiveEvent> _pendingEvents = new();
    private List<AppMinute> _pendingApps = new();
    /// <summary>
    /// Byte totals summed per local day string and adapter until the next flush.
    /// </summary>
    private Dictionary<(string Day, string Adapter), (long Sent, long Recv)> _pendingUsage = new();
    /// <summary>
    /// Read and filled only inside Flush's _db section. Clear empties it because Clear also deletes
    /// the apps table.
    /// </summary>
    private readonly Dictionary<string, long> _appIds = new();      // app key → app id, per process
    private List<(DateTime Minute, int? Rssi, int Quality, int Channel, double Band)> _pendingWifi = new();
    /// <summary>
    /// Target row ids cached for the process. Clear keeps the targets table, so entries here stay
    /// valid after a Clear.
    /// </summary>
    private readonly Dictionary<(string Address, TargetRole Role), long> _targetIds = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first successful Flush always runs maintenance.
    /// </summary>
    private DateTime _lastMaintenance;

    /// <summary>
    /// Read each time maintenance runs, so changes take effect at the next run. Maintain clamps the
    /// result to between 7 and 365 days.
    /// </summary>
    public Func<int> RetentionDays { get; set; } = () => 30;
    /// <summary>Hard ceiling; oldest data is shed in day-sized steps as soon as it is crossed.</summary>
    public long MaxBytes { get; set; } = 50L * 1024 * 1024;

    /// <summary>Opens (or creates) the store. Buffered data is written only when
    /// <see cref="Flush"/> runs.</summary>
    public HistoryStore(string path, Func<DateTime>? clock = null)
    {
        _path = path;
        // Time source used when none is supplied; tests can pass a fixed clock to control sealing
        // and retention.
        _clock = clock ?? (() => DateTime.UtcNow);
        // Runs in the constructor, so a constructed instance has a migrated, writable database
        // unless Initialize threw.
        Initialize();
    }

    /// <summary>Path of the database file in the <c>history</c> folder under <paramref name="dataDir"/>.</summary>
    public static string DefaultPath(string dataDir) => Path.Combine(dataDir, FolderName, FileName);

    /// <summary>
    /// Path passed to the constructor. After a quarantine this file is the freshly created
    /// database.
    /// </summary>
    public string FilePath => _path;
    /// <summary>Path of a quarantined file from this session, if the store had to be rebuilt.</summary>
    public string? QuarantinedFile { get; private set; }
    /// <summary>Database size on disk including the write-ahead log.</summary>
    public long SizeBytes
    {
        get
        {
            // Counts the main file and the write-ahead log but not the -shm file. Any file that
            // cannot be read adds nothing instead of throwing.
            long total = 0;
            // Checkpointing with TRUNCATE in Compact is what makes the -wal part of this sum
            // shrink.
            foreach (var f in new[] { _path, _path + "-wal" })
                try { if (File.Exists(f)) total += new FileInfo(f).Length; } catch { }
            return total;
        }
    }

    /// <summary>
    /// Number of queued ticks still waiting for a flush, read under the buffer lock.
    /// </summary>
    public int PendingTicks { get { lock (_buf) return _pendingTicks.Count; } }

    // ---------------------------------------------------------------- schema

    /// <summary>Migrations, index = starting schema version (Migrations[v] goes v → v+1). Applied in order, each recorded in a
    /// single transaction. Migrations are append-only.</summary>
    private static readonly string[] Migrations =
    {
        // 0 -> 1  base schema
        """
        CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE targets(id INTEGER PRIMARY KEY, address TEXT NOT NULL, role INTEGER NOT NULL, UNIQUE(address, role));
        CREATE TABLE samples(t INTEGER NOT NULL, target INTEGER NOT NULL, rtt REAL, flags INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX ix_samples_t ON samples(t);
        CREATE TABLE minutes(t INTEGER NOT NULL, target INTEGER NOT NULL, sent INTEGER NOT NULL, lost INTEGER NOT NULL,
            rtt_sum REAL NOT NULL, rtt_min REAL, rtt_max REAL, p50 REAL, p95 REAL, jit_sum REAL NOT NULL, jit_n INTEGER NOT NULL,
            PRIMARY KEY(t, target)) WITHOUT ROWID;
        CREATE TABLE hours(t INTEGER NOT NULL, target INTEGER NOT NULL, sent INTEGER NOT NULL, lost INTEGER NOT NULL,
            rtt_sum REAL NOT NULL, rtt_min REAL, rtt_max REAL, p50 REAL, p95 REAL, jit_sum REAL NOT NULL, jit_n INTEGER NOT NULL,
            PRIMARY KEY(t, target)) WITHOUT ROWID;
        CREATE TABLE events(id TEXT PRIMARY KEY, kind INTEGER NOT NULL, start INTEGER NOT NULL, end INTEGER, scope INTEGER NOT NULL DEFAULT 0,
            peak REAL, baseline REAL, loss REAL, detail TEXT);
        CREATE INDEX ix_events_start ON events(start);
        """,
        // 1 -> 2  per-app bytes + daily usage per adapter
        """
        CREATE TABLE apps(id INTEGER PRIMARY KEY, key TEXT NOT NULL UNIQUE, name TEXT NOT NULL);
        CREATE TABLE app_minutes(t INTEGER NOT NULL, app INTEGER NOT NULL, sent INTEGER NOT NULL, recv INTEGER NOT NULL,
            PRIMARY KEY(t, app)) WITHOUT ROWID;
        CREATE TABLE usage_days(day TEXT NOT NULL, adapter TEXT NOT NULL, sent INTEGER NOT NULL, recv INTEGER NOT NULL,
            PRIMARY KEY(day, adapter)) WITHOUT ROWID;
        """,
        // 2 -> 3  per-minute wifi signal + game sessions
        """
        CREATE TABLE wifi_minutes(t INTEGER PRIMARY KEY, rssi INTEGER, quality INTEGER NOT NULL, channel INTEGER NOT NULL, band REAL NOT NULL) WITHOUT ROWID;
        CREATE TABLE game_sessions(id TEXT PRIMARY KEY, game TEXT NOT NULL, start INTEGER NOT NULL, end INTEGER NOT NULL,
            median REAL, p95 REAL, jitter REAL, loss REAL NOT NULL, outages INTEGER NOT NULL, spikes INTEGER NOT NULL, loss_periods INTEGER NOT NULL,
            top_app TEXT, top_bytes INTEGER NOT NULL, samples INTEGER NOT NULL);
        CREATE INDEX ix_game_sessions_start ON game_sessions(start);
        """,
    };

    /// <summary>
    /// Creates a new unpooled connection for each operation. The caller disposes it, which keeps
    /// Quarantine free to move the files.
    /// </summary>
    private SqliteConnection Open()
    {
        // ReadWriteCreate creates an empty file when none exists, so a missing database goes
        // through the fresh-file path in Migrate.
        var cs = new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
        var c = new SqliteConnection(cs);
        c.Open();
        // These settings are per connection and must be set on each open. busy_timeout waits up to
        // 5 seconds for a locked file, and a negative cache_size is in KiB, giving a 512 KiB page
        // cache.
        Exec(c, "PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL; PRAGMA cache_size=-512; PRAGMA temp_store=MEMORY;");
        return c;
    }

    /// <summary>
    /// Opens, checks and migrates the database. Any SQLite error, failed integrity check or too-new
    /// schema leads to one rebuild on a new file.
    /// </summary>
    private void Initialize()
    {
        // Creates the history folder when it is missing. Opening would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        lock (_db)
        {
            try
            {
                using var c = Open();
                // A zero-length file is newly created and has nothing to check, so quick_check
                // runs only when the file already has content.
                if (File.Exists(_path) && new FileInfo(_path).Length > 0)
                {
                    // quick_check returns the single row "ok" when it finds no problems; anything
                    // else is treated as corruption.
                    var check = Scalar(c, "PRAGMA quick_check;")?.ToString();
                    if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("quick_check: " + check);
                }
                // Migrate can throw IncompatibleVersionException when the file's user_version is
                // above SchemaVersion, which the filter below catches.
                Migrate(c);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidDataException or IncompatibleVersionException)
            {
                // Moves the files aside with "newer" or "corrupt" in the name, then the fresh
                // database is created at the same path. An exception from this second open or
                // migration is not caught and leaves the constructor.
                QuarantinedFile = Quarantine(ex is IncompatibleVersionException ? "newer" : "corrupt");
                using var c = Open();
                Migrate(c);
            }
        }
    }

    private void Migrate(SqliteConnection c)
    {
        // user_version is 0 for a new file, so a new file runs every migration from index 0.
        int have = Convert.ToInt32(Scalar(c, "PRAGMA user_version;") ?? 0);
        if (have > SchemaVersion)
            throw new IncompatibleVersionException($"schema {have} > {SchemaVersion}");
        if (have == 0)
        {
            // auto_vacuum can only change on a database with no tables, so it is set only on the
            // version-0 path. Without it, the incremental_vacuum in Compact frees no pages.
            Exec(c, "PRAGMA auto_vacuum=INCREMENTAL;");          // must precede table creation
            // WAL journal mode is stored in the file itself, so it is set once here and not in
            // Open.
            Exec(c, "PRAGMA journal_mode=WAL;");
        }
        for (int v = have; v < SchemaVersion; v++)
        {
            // Each step runs in its own transaction together with its user_version bump. If a step
            // fails, the version still names the last schema that was fully applied.
            using var tx = c.BeginTransaction();
            Exec(c, Migrations[v], tx);
            Exec(c, $"PRAGMA user_version={v + 1};", tx);       // pragma cannot be parameterised
            tx.Commit();
        }
    }

    /// <summary>
    /// Reads the schema number stored in the file under the database lock.
    /// </summary>
    public int ReadSchemaVersion()
    {
        lock (_db) { using var c = Open(); return Convert.ToInt32(Scalar(c, "PRAGMA user_version;") ?? 0); }
    }

    private string? Quarantine(string reason)
    {
        // Releases any pooled handles so the files can be renamed.
        SqliteConnection.ClearAllPools();
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string? first = null;
        // Moves the database, log and shared-memory files together, so a stale -wal is not
        // replayed into the new empty database.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            string from = _path + suffix;
            if (!File.Exists(from)) continue;
            // Example: reason "corrupt" with suffix "-wal" gives
            // live.db.corrupt-<yyyyMMddHHmmss>-wal next to the original.
            string to = _path + "." + reason + "-" + stamp + suffix;
            // Only a successful move of the main file sets the returned path. If a move fails the
            // file is deleted instead, and null comes back when the main file was not moved.
            try { File.Move(from, to, overwrite: true); if (suffix == "") first = to; }
            catch { try { File.Delete(from); } catch { } }
        }
        return first;
    }

    // ---------------------------------------------------------------- write path

    /// <summary>Queues a tick for the next flush; ticks without results are ignored.</summary>
    public void Enqueue(LiveTick tick)
    {
        // A tick with no probe results would add no sample rows, so it is not queued.
        if (tick.Results.Count == 0) return;
        lock (_buf)
        {
            _pendingTicks.Add(tick);
            // Keeps at most 20000 ticks. Removing from the front drops the oldest, so 20005 queued
            // ticks lose their first 5.
            if (_pendingTicks.Count > MaxPendingTicks)
                _pendingTicks.RemoveRange(0, _pendingTicks.Count - MaxPendingTicks);
        }
    }

    public void RecordEvent(LiveEvent e)
    {
        // Replaces any pending event with the same id, so only the latest version of an event is
        // written.
        lock (_buf) _pendingEvents[e.Id] = e;
    }

    /// <summary>Writes everything pending in one transaction, then aggregates sealed minutes and
    /// hours and runs maintenance at most once an hour.</summary>
    public void Flush()
    {
        List<LiveTick> ticks;
        Dictionary<string, LiveEvent> events;
        List<AppMinute> apps;
        Dictionary<(string, string), (long, long)> usage;
        List<(DateTime, int?, int, int, double)> wifi;
        lock (_buf)
        {
            // Takes the current batch and puts empty collections in its place while holding the
            // buffer lock. Data added from now on goes to the next batch.
            ticks = _pendingTicks;
            events = _pendingEvents;
            apps = _pendingApps;
            usage = _pendingUsage;
            _pendingApps = new();
            wifi = _pendingWifi;
            _pendingWifi = new();
            _pendingUsage = new();
            _pendingTicks = new();
            _pendingEvents = new();
        }
        // The buffer lock is released before this point, so producers are not blocked by disk I/O.
        lock (_db)
        {
            SqliteConnection? c = null;
            try
            {
                c = Open();
                // All five kinds of data commit together or not at all. On failure the whole batch
                // is put back below.
                using var tx = c.BeginTransaction();
                WriteSamples(c, tx, ticks);
                WriteEvents(c, tx, events.Values);
                WriteApps(c, tx, apps);
                WriteUsage(c, tx, usage);
                WriteWifi(c, tx, wifi);
                tx.Commit();
            }
            catch
            {
                // On a write error put the batch back so the next flush retries it.
                c?.Dispose();
                // The failed batch goes in front of anything queued during the attempt, so ticks
                // stay in time order. The tick cap is applied again and may drop the oldest
                // restored ticks.
                lock (_buf)
                {
                    _pendingTicks.InsertRange(0, ticks);
                    if (_pendingTicks.Count > MaxPendingTicks)
                        _pendingTicks.RemoveRange(0, _pendingTicks.Count - MaxPendingTicks);
                    // TryAdd keeps an event re-recorded during the failed attempt, since that copy
                    // is newer than the one restored here.
                    foreach (var (k, v) in events)
                        _pendingEvents.TryAdd(k, v);
                    _pendingApps.InsertRange(0, apps);
                    _pendingWifi.InsertRange(0, wifi);
                    // Usage is additive, so restored totals are summed with any new totals for the
                    // same day and adapter.
                    foreach (var (k, v) in usage)
                        _pendingUsage[k] = _pendingUsage.TryGetValue(k, out var a) ? (a.Item1 + v.Item1, a.Item2 + v.Item2) : v;
                }
                // Rethrows so the caller sees the failure. Aggregation and maintenance are skipped
                // on this call.
                throw;
            }
            // Reuses the write connection for aggregation and maintenance and disposes it
            // afterwards.
            using (c)
            {
                Aggregate(c);
                var now = _clock();
                // Runs maintenance when an hour has passed, or when the clock is earlier than the
                // last run. That second case lets maintenance resume after the clock moves
                // backwards.
                if (now - _lastMaintenance >= TimeSpan.FromHours(1) || _lastMaintenance > now)
                {
                    _lastMaintenance = now;
                    Maintain(c);
                }
            }
        }
    }

    /// <summary>
    /// Returns the row id for an address and role, creating the row on first use and caching the
    /// id.
    /// </summary>
    private long TargetId(SqliteConnection c, SqliteTransaction tx, string address, TargetRole role)
    {
        // A cache hit avoids two statements for every sample row.
        if (_targetIds.TryGetValue((address, role), out var id)) return id;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // INSERT OR IGNORE gives no id when the row already exists, so the id is read with a
            // separate SELECT in the same transaction.
            cmd.CommandText = "INSERT OR IGNORE INTO targets(address, role) VALUES($a, $r);";
            cmd.Parameters.AddWithValue("$a", address);
            cmd.Parameters.AddWithValue("$r", (int)role);
            cmd.ExecuteNonQuery();
        }
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT id FROM targets WHERE address=$a AND role=$r;";
        q.Parameters.AddWithValue("$a", address);
        q.Parameters.AddWithValue("$r", (int)role);
        id = Convert.ToInt64(q.ExecuteScalar());
        _targetIds[(address, role)] = id;
        return id;
    }

    /// <summary>
    /// Writes one samples row per probe result per tick, all stamped with the tick's time and
    /// flags.
    /// </summary>
    private void WriteSamples(SqliteConnection c, SqliteTransaction tx, List<LiveTick> ticks)
    {
        if (ticks.Count == 0) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO samples(t, target, rtt, flags) VALUES($t, $g, $r, $f);";
        var pT = cmd.Parameters.Add("$t", SqliteType.Integer);
        var pG = cmd.Parameters.Add("$g", SqliteType.Integer);
        var pR = cmd.Parameters.Add("$r", SqliteType.Real);
        var pF = cmd.Parameters.Add("$f", SqliteType.Integer);
        foreach (var t in ticks)
            foreach (var r in t.Results)
            {
                pT.Value = Ms(t.TimeUtc);
                pG.Value = TargetId(c, tx, r.Address, r.Role);
                // A missing round-trip time is stored as NULL, which FromRaw later counts as a
                // lost probe. Present values are rounded to two decimals, so 12.3456 becomes
                // 12.35.
                pR.Value = r.RttMs is { } ms ? Math.Round(ms, 2) : DBNull.Value;
                pF.Value = (int)t.Flags;
                cmd.ExecuteNonQuery();
            }
    }

    /// <summary>
    /// Inserts each event or updates it when the id already exists.
    /// </summary>
    private static void WriteEvents(SqliteConnection c, SqliteTransaction tx, IEnumerable<LiveEvent> events)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // On conflict only end, scope, peak, loss and detail change. Kind, start and baseline keep
        // the values from the first write.
        cmd.CommandText = """
            INSERT INTO events(id, kind, start, end, scope, peak, baseline, loss, detail) VALUES($id, $k, $s, $e, $sc, $p, $b, $l, $d)
            ON CONFLICT(id) DO UPDATE SET end=excluded.end, scope=excluded.scope, peak=excluded.peak, loss=excluded.loss, detail=excluded.detail;
            """;
        foreach (var e in events)
        {
            // Parameters are rebuilt for each event because AddWithValue infers each type from the
            // value, and nullable fields switch between a number and DBNull.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$id", e.Id);
            cmd.Parameters.AddWithValue("$k", (int)e.Kind);
            cmd.Parameters.AddWithValue("$s", Ms(e.StartUtc));
            cmd.Parameters.AddWithValue("$e", e.EndUtc is { } end ? Ms(end) : DBNull.Value);
            cmd.Parameters.AddWithValue("$sc", (int)e.Scope);
            cmd.Parameters.AddWithValue("$p", e.PeakMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$b", e.BaselineMs ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$l", e.LossPct ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$d", (object?)e.Detail ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------------- per-app history

    /// <summary>Stores the summary of a finished game session.</summary>
    public void RecordGameSession(PelbeVan.Core.Games.GameSummary s)
    {
        // Written at once under the database lock, not buffered, so a Flush is not needed for it.
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                INSERT OR REPLACE INTO game_sessions(id, game, start, end, median, p95, jitter, loss, outages, spikes, loss_periods, top_app, top_bytes, samples)
                VALUES($id, $g, $s, $e, $m, $p, $j, $l, $o, $sp, $lp, $ta, $tb, $n);
                """;
            // Each call gets a fresh id, so every call adds a new row and the REPLACE branch does
            // not apply to it.
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            cmd.Parameters.AddWithValue("$g", s.Game);
            cmd.Parameters.AddWithValue("$s", Ms(s.StartUtc));
            cmd.Parameters.AddWithValue("$e", Ms(s.EndUtc));
            cmd.Parameters.AddWithValue("$m", (object?)s.MedianMs ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$p", (object?)s.P95Ms ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$j", (object?)s.JitterMs ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$l", s.LossPct);
            cmd.Parameters.AddWithValue("$o", s.Outages);
            cmd.Parameters.AddWithValue("$sp", s.Spikes);
            cmd.Parameters.AddWithValue("$lp", s.LossPeriods);
            cmd.Parameters.AddWithValue("$ta", (object?)s.TopApp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$tb", s.TopAppBytes);
            cmd.Parameters.AddWithValue("$n", s.Samples);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns up to count sessions, newest start first. Nullable columns come back as null.
    /// </summary>
    public IReadOnlyList<PelbeVan.Core.Games.GameSummary> GetGameSessions(int count = 20)
    {
        var list = new List<PelbeVan.Core.Games.GameSummary>();
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // LIMIT is bound as a parameter; a negative count means no limit in SQLite.
            cmd.CommandText = "SELECT game, start, end, median, p95, jitter, loss, outages, spikes, loss_periods, top_app, top_bytes, samples FROM game_sessions ORDER BY start DESC LIMIT $n;";
            cmd.Parameters.AddWithValue("$n", count);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new PelbeVan.Core.Games.GameSummary(
                    r.GetString(0), FromMs(r.GetInt64(1)), FromMs(r.GetInt64(2)),
                    r.IsDBNull(3) ? null : r.GetDouble(3), r.IsDBNull(4) ? null : r.GetDouble(4), r.IsDBNull(5) ? null : r.GetDouble(5),
                    r.GetDouble(6), r.GetInt32(7), r.GetInt32(8), r.GetInt32(9),
                    r.IsDBNull(10) ? null : r.GetString(10), r.GetInt64(11), r.GetInt32(12)));
        }
        return list;
    }

    public void RecordAppMinutes(IEnumerable<AppMinute> minutes)
    {
        // Buffered until the next flush; entries for the same app and minute are summed when
        // written.
        lock (_buf) _pendingApps.AddRange(minutes);
    }

    public void AddUsage(DateTime localDay, string adapter, long sent, long received)
    {
        // A call with nothing positive to add leaves no entry. Negative values are counted as 0
        // below, so sent 100 with received -5 adds (100, 0).
        if (sent <= 0 && received <= 0) return;
        // The day is stored as a yyyy-MM-dd string. That format sorts in date order, which
        // GetUsage and Maintain rely on for their string comparisons.
        var key = (localDay.ToString("yyyy-MM-dd"), adapter);
        lock (_buf)
        {
            // A missing key leaves the default (0, 0), so the first entry for a day and adapter
            // starts from zero.
            _pendingUsage.TryGetValue(key, out var a);
            _pendingUsage[key] = (a.Sent + Math.Max(0, sent), a.Recv + Math.Max(0, received));
        }
    }

    /// <summary>
    /// Returns the apps row id for a key, creating the row if needed. Each cache miss also writes
    /// the given display name to the row.
    /// </summary>
    private long AppId(SqliteConnection c, SqliteTransaction tx, string key, string name)
    {
        if (_appIds.TryGetValue(key, out var id)) return id;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // Upsert keeps the id for an existing key and replaces its name with the latest one.
            cmd.CommandText = "INSERT INTO apps(key, name) VALUES($k, $n) ON CONFLICT(key) DO UPDATE SET name=excluded.name;";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$n", name);
            cmd.ExecuteNonQuery();
        }
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT id FROM apps WHERE key=$k;";
        q.Parameters.AddWithValue("$k", key);
        id = Convert.ToInt64(q.ExecuteScalar());
        _appIds[key] = id;
        return id;
    }

    /// <summary>
    /// Writes per-app byte counts for each minute, adding to any counts already stored for that app
    /// and minute.
    /// </summary>
    private void WriteApps(SqliteConnection c, SqliteTransaction tx, List<AppMinute> apps)
    {
        if (apps.Count == 0) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The upsert adds bytes instead of replacing them, so the same app and minute arriving in
        // two flushes, for example 100 then 50 bytes sent, ends up as 150.
        cmd.CommandText = "INSERT INTO app_minutes(t, app, sent, recv) VALUES($t, $a, $s, $r) ON CONFLICT(t, app) DO UPDATE SET sent=sent+excluded.sent, recv=recv+excluded.recv;";
        var pT = cmd.Parameters.Add("$t", SqliteType.Integer);
        var pA = cmd.Parameters.Add("$a", SqliteType.Integer);
        var pS = cmd.Parameters.Add("$s", SqliteType.Integer);
        var pR = cmd.Parameters.Add("$r", SqliteType.Integer);
        foreach (var m in apps)
        {
            pT.Value = Ms(m.MinuteUtc);
            pA.Value = AppId(c, tx, m.Key, m.Name);
            pS.Value = m.Sent;
            pR.Value = m.Received;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds each buffered day and adapter total to the stored row, or creates the row.
    /// </summary>
    private static void WriteUsage(SqliteConnection c, SqliteTransaction tx, Dictionary<(string, string), (long, long)> usage)
    {
        if (usage.Count == 0) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO usage_days(day, adapter, sent, recv) VALUES($d, $a, $s, $r) ON CONFLICT(day, adapter) DO UPDATE SET sent=sent+excluded.sent, recv=recv+excluded.recv;";
        foreach (var ((day, adapter), (s, r)) in usage)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$d", day);
            cmd.Parameters.AddWithValue("$a", adapter);
            cmd.Parameters.AddWithValue("$s", s);
            cmd.Parameters.AddWithValue("$r", r);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Top talkers over a window, merged with whatever is still in the pending buffer.</summary>
    public IReadOnlyList<(string Key, string Name, long Sent, long Received)> GetTopApps(DateTime fromUtc, DateTime toUtc, int count = 5)
    {
        // Running totals per app key; the name is the latest one seen for that key.
        var acc = new Dictionary<string, (string Name, long S, long R)>();
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // The window is half-open: minutes at or after the floored start and before toUtc.
            cmd.CommandText = "SELECT a.key, a.name, SUM(m.sent), SUM(m.recv) FROM app_minutes m JOIN apps a ON a.id=m.app WHERE m.t >= $a AND m.t < $b GROUP BY a.key, a.name;";
            // Flooring the start includes the minute that contains fromUtc, since app_minutes rows
            // are stamped at minute starts.
            cmd.Parameters.AddWithValue("$a", Ms(Floor(fromUtc)));
            cmd.Parameters.AddWithValue("$b", Ms(toUtc));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                acc[r.GetString(0)] = (r.GetString(1), r.GetInt64(2), r.GetInt64(3));
        }
        // The database lock is released before the buffer lock is taken.
        lock (_buf)
        {
            // Minutes not yet flushed are added from the pending buffer.
            foreach (var m in _pendingApps.Where(m => m.MinuteUtc >= Floor(fromUtc) && m.MinuteUtc < toUtc))
            {
                acc.TryGetValue(m.Key, out var e);
                // A pending entry's name replaces the stored one for that key, and its bytes are
                // added.
                acc[m.Key] = (m.Name, e.S + m.Sent, e.R + m.Received);
            }
        }
        // Ranks apps by sent plus received bytes and keeps the first count entries.
        return acc.Select(kv => (kv.Key, kv.Value.Name, kv.Value.S, kv.Value.R))
            .OrderByDescending(x => x.S + x.R).Take(count).ToList();
    }

    /// <summary>Start of the minute containing <paramref name="t"/>.</summary>
    private static DateTime Floor(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);

    /// <summary>Daily per-adapter bytes for a local-day range, inclusive.</summary>
    public IReadOnlyList<(string Day, string Adapter, long Sent, long Received)> GetUsage(DateTime fromLocalDay, DateTime toLocalDayInclusive)
    {
        // Sums keyed by day string and adapter, combining stored rows with pending usage.
        var acc = new Dictionary<(string Day, string Adapter), (long S, long R)>();
        // Both ends become yyyy-MM-dd strings, and the string comparisons below are inclusive at
        // both ends.
        string from = fromLocalDay.ToString("yyyy-MM-dd"), to = toLocalDayInclusive.ToString("yyyy-MM-dd");
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT day, adapter, sent, recv FROM usage_days WHERE day >= $a AND day <= $b;";
            cmd.Parameters.AddWithValue("$a", from);
            cmd.Parameters.AddWithValue("$b", to);
            using var r = cmd.ExecuteReader();
            while (r.Read()) acc[(r.GetString(0), r.GetString(1))] = (r.GetInt64(2), r.GetInt64(3));
        }
        // Pending totals are filtered with ordinal comparison, which matches the SQL text
        // comparison for this digit-only format.
        lock (_buf)
            foreach (var ((day, adapter), (s, r)) in _pendingUsage.Where(kv => string.CompareOrdinal(kv.Key.Day, from) >= 0 && string.CompareOrdinal(kv.Key.Day, to) <= 0))
            {
                acc.TryGetValue((day, adapter), out var cur);
                acc[(day, adapter)] = (cur.S + s, cur.R + r);
            }
        // Sorted by day only; rows for the same day keep the order of the dictionary.
        return acc.OrderBy(kv => kv.Key.Day).Select(kv => (kv.Key.Day, kv.Key.Adapter, kv.Value.S, kv.Value.R)).ToList();
    }
    // ---------------------------------------------------------------- wifi signal history

    public void RecordWifi(DateTime utc, int? rssi, int quality, int channel, double band)
    {
        // Each reading is stamped with its minute start. Several readings in one minute all stay
        // in the buffer until a flush.
        lock (_buf) _pendingWifi.Add((Floor(utc), rssi, quality, channel, band));
    }

    /// <summary>
    /// Writes buffered Wi-Fi readings, one row per minute.
    /// </summary>
    private static void WriteWifi(SqliteConnection c, SqliteTransaction tx, List<(DateTime Minute, int? Rssi, int Quality, int Channel, double Band)> wifi)
    {
        if (wifi.Count == 0) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // REPLACE keyed on the minute means the last reading of a minute in the batch wins.
        cmd.CommandText = "INSERT OR REPLACE INTO wifi_minutes(t, rssi, quality, channel, band) VALUES($t, $r, $q, $c, $b);";
        foreach (var w in wifi)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$t", Ms(w.Minute));
            cmd.Parameters.AddWithValue("$r", w.Rssi ?? (object)DBNull.Value);
            // Quality is stored within 0 to 100, so 130 is stored as 100.
            cmd.Parameters.AddWithValue("$q", Math.Clamp(w.Quality, 0, 100));
            cmd.Parameters.AddWithValue("$c", w.Channel);
            cmd.Parameters.AddWithValue("$b", w.Band);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Per-minute Wi-Fi quality series from storage, merged with pending samples.</summary>
    public IReadOnlyList<(DateTime Minute, int Quality, int? Rssi)> GetWifiSeries(DateTime fromUtc, DateTime toUtc)
    {
        // Keyed by minute in milliseconds, so the output is in time order and one entry per
        // minute.
        var acc = new SortedDictionary<long, (int Quality, int? Rssi)>();
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT t, quality, rssi FROM wifi_minutes WHERE t >= $a AND t < $b ORDER BY t;";
            cmd.Parameters.AddWithValue("$a", Ms(Floor(fromUtc)));
            cmd.Parameters.AddWithValue("$b", Ms(toUtc));
            using var r = cmd.ExecuteReader();
            while (r.Read()) acc[r.GetInt64(0)] = (r.GetInt32(1), r.IsDBNull(2) ? null : r.GetInt32(2));
        }
        // A pending reading replaces the stored one for its minute. Pending quality is returned
        // without the 0 to 100 clamp that the write applies.
        lock (_buf)
            foreach (var w in _pendingWifi.Where(w => w.Minute >= Floor(fromUtc) && w.Minute < toUtc))
                acc[Ms(w.Minute)] = (w.Quality, w.Rssi);
        // Keys are turned back into UTC DateTime minute starts.
        return acc.Select(kv => (FromMs(kv.Key), kv.Value.Quality, kv.Value.Rssi)).ToList();
    }



    // ---------------------------------------------------------------- aggregation

    /// <summary>Mergeable aggregate for one target over one bucket.</summary>
    private sealed class Agg
    {
        /// <summary>
        /// Sent counts probes and Lost counts unanswered ones. RttSum and the jitter fields are
        /// plain sums, so bins combine by adding them.
        /// </summary>
        public int Sent, Lost;
        public double RttSum;
        /// <summary>
        /// Null when the bucket has no answered probes.
        /// </summary>
        public double? Min, Max, P50, P95;
        public double JitSum; public int JitN;
    }

    /// <summary>Folds per-second samples into sealed minutes, and sealed minutes into hours.
    /// Both folds stamp their watermark inside the same transaction as the data they consumed.</summary>
    private void Aggregate(SqliteConnection c)
    {
        // Only minutes ending at least 5 seconds before now are sealed. At 12:03:04 the cut is
        // 12:02:00 and minute 12:02 stays raw. At 12:03:10 the cut becomes 12:03:00 and 12:02 is
        // folded.
        long sealedUntil = (Ms(_clock()) - 5000) / MinuteMs * MinuteMs;   // minute still receiving samples is left raw
        // ---- samples → minutes
        if ((ReadMeta(c, "agg_minute") ?? FirstSampleMinute(c)) is { } f1)
        {
            long from = f1;
            if (from < sealedUntil)
            {
            var groups = new Dictionary<(long Minute, long Target), List<double?>>();
            using (var cmd = c.CreateCommand())
            {
                // Samples whose flags have bit value 2 set are left out of minute rows, the same
                // filter the query methods apply.
                cmd.CommandText = "SELECT t, target, rtt FROM samples WHERE t >= $a AND t < $b AND (flags & 2) = 0 ORDER BY t;";
                cmd.Parameters.AddWithValue("$a", from);
                cmd.Parameters.AddWithValue("$b", sealedUntil);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Groups samples by minute start and target, in time order, which the jitter
                    // sum in FromRaw depends on.
                    var key = (r.GetInt64(0) / MinuteMs * MinuteMs, r.GetInt64(1));
                    if (!groups.TryGetValue(key, out var g)) groups[key] = g = new();
                    g.Add(r.IsDBNull(2) ? null : r.GetDouble(2));
                }
            }
            // The rows are read before the transaction starts. The watermark is written in the
            // same commit, so a failure leaves the watermark unchanged and the same range is
            // folded again later.
            using var tx = c.BeginTransaction();
            foreach (var ((t, target), rtts) in groups)
                WriteAgg(c, tx, "minutes", t, target, FromRaw(rtts));
            WriteMeta(c, tx, "agg_minute", sealedUntil);
            tx.Commit();
            }
        }

        // ---- minutes → hours
        long hourLimit = sealedUntil / HourMs * HourMs;
        // hourLimit floors the sealed cut to the hour, so an hour is folded only when all its
        // minutes are sealed. A cut of 14:37 gives 14:00, and 14:00 to 14:59 waits.
        if ((ReadMeta(c, "agg_hour") ?? FirstMinuteHour(c)) is { } f2)
        {
            long from = f2;
            if (from < hourLimit)
            {
            var groups = new Dictionary<(long Hour, long Target), List<Agg>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT t, target, sent, lost, rtt_sum, rtt_min, rtt_max, p50, p95, jit_sum, jit_n FROM minutes WHERE t >= $a AND t < $b;";
                cmd.Parameters.AddWithValue("$a", from);
                cmd.Parameters.AddWithValue("$b", hourLimit);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Groups minute rows by hour start and target so that FromAggs can merge them.
                    var key = (r.GetInt64(0) / HourMs * HourMs, r.GetInt64(1));
                    if (!groups.TryGetValue(key, out var g)) groups[key] = g = new();
                    g.Add(ReadAgg(r, 2));
                }
            }
            using var tx = c.BeginTransaction();
            foreach (var ((t, target), parts) in groups)
                WriteAgg(c, tx, "hours", t, target, FromAggs(parts));
            // Watermark and hour rows commit together, like the minute step above.
            WriteMeta(c, tx, "agg_hour", hourLimit);
            tx.Commit();
            }
        }
    }

    /// <summary>
    /// Reads the nine aggregate columns starting at column o. The column order must match the
    /// minutes and hours tables.
    /// </summary>
    private static Agg ReadAgg(SqliteDataReader r, int o) => new()
    {
        Sent = r.GetInt32(o), Lost = r.GetInt32(o + 1), RttSum = r.GetDouble(o + 2),
        Min = r.IsDBNull(o + 3) ? null : r.GetDouble(o + 3), Max = r.IsDBNull(o + 4) ? null : r.GetDouble(o + 4),
        P50 = r.IsDBNull(o + 5) ? null : r.GetDouble(o + 5), P95 = r.IsDBNull(o + 6) ? null : r.GetDouble(o + 6),
        JitSum = r.GetDouble(o + 7), JitN = r.GetInt32(o + 8),
    };

    /// <summary>
    /// Upserts one aggregate row for a bucket start and target into the named table.
    /// </summary>
    private static void WriteAgg(SqliteConnection c, SqliteTransaction tx, string table, long t, long target, Agg a)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The table name is put into the SQL text because identifiers cannot be parameters.
        // Callers pass only "minutes" or "hours".
        cmd.CommandText = $"INSERT OR REPLACE INTO {table}(t, target, sent, lost, rtt_sum, rtt_min, rtt_max, p50, p95, jit_sum, jit_n) VALUES($t,$g,$s,$l,$rs,$mn,$mx,$p50,$p95,$js,$jn);";
        cmd.Parameters.AddWithValue("$t", t); cmd.Parameters.AddWithValue("$g", target);
        cmd.Parameters.AddWithValue("$s", a.Sent); cmd.Parameters.AddWithValue("$l", a.Lost);
        cmd.Parameters.AddWithValue("$rs", a.RttSum);
        cmd.Parameters.AddWithValue("$mn", a.Min ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("$mx", a.Max ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$p50", a.P50 ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("$p95", a.P95 ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$js", a.JitSum); cmd.Parameters.AddWithValue("$jn", a.JitN);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Aggregate of raw round-trip times; a missing value counts as a lost probe.
    /// Jitter is the mean absolute difference between consecutive answered probes.</summary>
    private static Agg FromRaw(List<double?> rtts)
    {
        // Every entry counts as sent, including unanswered ones.
        var a = new Agg { Sent = rtts.Count };
        var answered = new List<double>(rtts.Count);
        double? prev = null;
        foreach (var v in rtts)
        {
            // A null counts as lost, and prev is not reset. For [10, null, 14, 11] the result is
            // Sent 4, Lost 1, RttSum 35, and jitter |14-10| + |11-14| = 7 over JitN 2, a mean of
            // 3.5.
            if (v is not { } ms) { a.Lost++; continue; }
            answered.Add(ms);
            a.RttSum += ms;
            if (prev is { } p) { a.JitSum += Math.Abs(ms - p); a.JitN++; }
            prev = ms;
        }
        // With no answered probes, Min, Max and the percentiles stay null.
        if (answered.Count > 0)
        {
            a.Min = answered.Min();
            a.Max = answered.Max();
            a.P50 = EventDetector.Median(answered);
            a.P95 = EventDetector.Percentile(answered, 95);
        }
        return a;
    }

    /// <summary>Mergeable aggregate of pre-aggregated bins. Percentiles merge as percentiles of
    /// the per-bin values, weighted by answered samples (the raw samples are gone at this point).</summary>
    private static Agg FromAggs(List<Agg> parts)
    {
        // Sums and extremes merge exactly; the percentiles are approximate, weighted by each bin's
        // answered count.
        var a = new Agg();
        foreach (var p in parts)
        {
            a.Sent += p.Sent; a.Lost += p.Lost; a.RttSum += p.RttSum;
            a.JitSum += p.JitSum; a.JitN += p.JitN;
            if (p.Min is { } mn && (a.Min is null || mn < a.Min)) a.Min = mn;
            if (p.Max is { } mx && (a.Max is null || mx > a.Max)) a.Max = mx;
        }
        // Bins without a percentile or without answered probes drop out of the weighted
        // percentile.
        a.P50 = WeightedPercentile(parts.Where(p => p.P50 is not null).Select(p => (p.P50!.Value, p.Sent - p.Lost)), 50);
        a.P95 = WeightedPercentile(parts.Where(p => p.P95 is not null).Select(p => (p.P95!.Value, p.Sent - p.Lost)), 95);
        return a;
    }

    /// <summary>
    /// Returns the smallest value whose cumulative weight reaches p percent of the total weight, or
    /// null when the weights add up to 0.
    /// </summary>
    private static double? WeightedPercentile(IEnumerable<(double V, int W)> items, double p)
    {
        var a = items.Where(i => i.W > 0).OrderBy(i => i.V).ToList();
        long total = a.Sum(i => i.W);
        if (total == 0) return null;
        // Example for p = 50 with (10, 30), (20, 10), (50, 60): the total is 100 and the target
        // 50. The running sums are 30, 40 and 100, so 50 is returned.
        double target = p / 100.0 * total; long acc = 0;
        foreach (var (v, w) in a)
        {
            acc += w;
            if (acc >= target) return v;
        }
        // Fallback when floating-point rounding leaves the target just above the final running
        // sum: returns the largest value.
        return a[^1].V;
    }

    /// <summary>
    /// Returns the minute start of the oldest sample, or null when the table is empty (MIN gives
    /// NULL and Scalar turns it into null).
    /// </summary>
    private static long? FirstSampleMinute(SqliteConnection c) => Scalar(c, "SELECT MIN(t) FROM samples;") is long t ? t / MinuteMs * MinuteMs : null;
    private static long? FirstMinuteHour(SqliteConnection c) => Scalar(c, "SELECT MIN(t) FROM minutes;") is long t ? t / HourMs * HourMs : null;
    /// <summary>
    /// Returns a stored watermark. A missing key or text that is not a number gives null, and
    /// callers then start from the oldest row.
    /// </summary>
    private static long? ReadMeta(SqliteConnection c, string key)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key=$k;";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() is string s && long.TryParse(s, out var v) ? v : (long?)null;
    }
    private static void WriteMeta(SqliteConnection c, SqliteTransaction tx, string key, long value)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR REPLACE INTO meta(key, value) VALUES($k, $v);";
        cmd.Parameters.AddWithValue("$k", key);
        // Stored as invariant-culture text, which long.TryParse in ReadMeta reads back.
        cmd.Parameters.AddWithValue("$v", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- retention

    private void Maintain(SqliteConnection c)
    {
        // Deletes rows older than the retention limits, compacts the file, then drops whole days
        // of the oldest data while the file is over MaxBytes.
        var now = _clock();
        // Per-second samples are kept for the raw retention window; older data lives at minute grain.
        long sampleCutoff = Ms(now - LiveThresholds.RawRetention);
        // RetentionDays is clamped, so 0 means 7 days and 1000 means 365. The one cutoff applies
        // to minutes, hours, events, app minutes, Wi-Fi and game sessions.
        long minuteCutoff = Ms(now - TimeSpan.FromDays(Math.Clamp(RetentionDays(), 7, 365)));
        using (var tx = c.BeginTransaction())
        {
            // Raw samples use their own shorter window, LiveThresholds.RawRetention, and are
            // folded into minute rows before this cutoff passes.
            Exec(c, $"DELETE FROM samples WHERE t < {sampleCutoff};", tx);
            Exec(c, $"DELETE FROM minutes WHERE t < {minuteCutoff}; DELETE FROM hours WHERE t < {minuteCutoff};", tx);
            // An event is removed only when its end, or its start if it has no end, is older than
            // the cutoff.
            Exec(c, $"DELETE FROM events WHERE COALESCE(end, start) < {minuteCutoff};", tx);
            Exec(c, $"DELETE FROM app_minutes WHERE t < {minuteCutoff}; DELETE FROM wifi_minutes WHERE t < {minuteCutoff}; DELETE FROM game_sessions WHERE start < {minuteCutoff};", tx);
            // Daily usage has a fixed 400-day window, compared as yyyy-MM-dd strings.
            Exec(c, $"DELETE FROM usage_days WHERE day < '{now.AddDays(-400):yyyy-MM-dd}';", tx);
            tx.Commit();
        }
        // Frees deleted pages and truncates the log so that SizeBytes reflects the deletions
        // before the size loop checks it.
        Compact(c);

        // Size ceiling: shed oldest whole days while over budget.
        for (int guard = 0; guard < 400 && SizeBytes > MaxBytes; guard++)
        {
            // The oldest time across samples, minutes, hours and event starts. Empty tables are
            // skipped, and long.MaxValue means no data is left.
            long oldest = new[] { "samples", "minutes", "hours" }
                .Select(t => Scalar(c, $"SELECT MIN(t) FROM {t};") as long?)
                .Append(Scalar(c, "SELECT MIN(start) FROM events;") as long?)
                .Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(long.MaxValue).Min();
            if (oldest == long.MaxValue) break;
            // Cuts 24 hours past the oldest row. At most 400 rounds run, and each is followed by a
            // compaction so the size can be checked again.
            long cut = oldest + 24 * HourMs;
            using var t2 = c.BeginTransaction();
            // This size step clears samples, minutes, hours, events, app minutes and Wi-Fi rows.
            // It does not touch usage_days or game_sessions.
            Exec(c, $"DELETE FROM samples WHERE t < {cut}; DELETE FROM minutes WHERE t < {cut}; DELETE FROM hours WHERE t < {cut}; DELETE FROM events WHERE start < {cut}; DELETE FROM app_minutes WHERE t < {cut}; DELETE FROM wifi_minutes WHERE t < {cut};", t2);
            t2.Commit();
            Compact(c);
        }
    }

    /// <summary>
    /// incremental_vacuum returns free pages to the file system (needs auto_vacuum=INCREMENTAL, set
    /// in Migrate). TRUNCATE checkpointing empties the write-ahead log to zero bytes.
    /// </summary>
    private static void Compact(SqliteConnection c)
    {
        Exec(c, "PRAGMA incremental_vacuum;");
        Exec(c, "PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>Marks maintenance due on the next flush.</summary>
    public void RequestMaintenance() => _lastMaintenance = default;

    /// <summary>Erases every measurement, keeps the schema.</summary>
    public void Clear()
    {
        // Pending data is dropped first, so a Flush running after this point cannot write buffered
        // data back.
        lock (_buf) { _pendingTicks.Clear(); _pendingEvents.Clear(); _pendingApps.Clear(); _pendingUsage.Clear(); _pendingWifi.Clear(); }
        lock (_db)
        {
            _appIds.Clear();
            using var c = Open();
            using (var tx = c.BeginTransaction())
            {
                // Removing the two watermarks makes the next Aggregate start from the oldest
                // sample again. The targets table and the schema version are kept.
                Exec(c, "DELETE FROM samples; DELETE FROM minutes; DELETE FROM hours; DELETE FROM events; DELETE FROM app_minutes; DELETE FROM apps; DELETE FROM usage_days; DELETE FROM wifi_minutes; DELETE FROM game_sessions; DELETE FROM meta WHERE key IN ('agg_minute','agg_hour');", tx);
                tx.Commit();
            }
            // VACUUM cannot run inside a transaction, so it comes after the commit and rebuilds
            // the file at its smallest size.
            Exec(c, "VACUUM;");
            Exec(c, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
    }

    /// <summary>Earliest stored timestamp across the sample, minute and hour tables, or <c>null</c> when empty.</summary>
    public DateTime? OldestDataUtc()
    {
        // Looks only at samples, minutes and hours. Events are left out here, although Maintain
        // includes event starts when it looks for the oldest data.
        lock (_db)
        {
            using var c = Open();
            long oldest = new[] { "samples", "minutes", "hours" }
                .Select(t => Scalar(c, $"SELECT MIN(t) FROM {t};") as long?)
                .Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(long.MaxValue).Min();
            return oldest == long.MaxValue ? null : FromMs(oldest);
        }
    }

    // ---------------------------------------------------------------- queries

    private enum Source { Raw, Minutes, Hours }

    /// <summary>Bucketed series for a time window. The storage tier is chosen from the span of
    /// the window, and buckets are sized so that at most <paramref name="maxPoints"/> result.</summary>
    public IReadOnlyList<SeriesPoint> GetSeries(DateTime fromUtc, DateTime toUtc, int maxPoints = 300)
    {
        // An empty or reversed window returns no points.
        var span = toUtc - fromUtc;
        if (span <= TimeSpan.Zero) return Array.Empty<SeriesPoint>();
        // Raw samples are used only when the window is at most 6 hours and starts inside raw
        // retention. Up to 7 days uses minute rows, and longer windows use hour rows.
        var source = span <= TimeSpan.FromHours(6) && fromUtc >= _clock() - LiveThresholds.RawRetention
            ? Source.Raw
            : span <= TimeSpan.FromDays(7) ? Source.Minutes : Source.Hours;

        // Tier resolution in milliseconds; bucket widths are whole multiples of it.
        long tier = source switch { Source.Raw => 1_000, Source.Minutes => MinuteMs, _ => HourMs };
        // Example: 6 hours from raw samples is 21,600,000 ms over 300 points, 72,000 ms, which is
        // 72 seconds and gives 300 buckets. Seven days from minute rows is 33.6 minutes rounded up
        // to 34, or 2,040,000 ms, about 297 buckets.
        long bucket = Math.Max(tier, (long)Math.Ceiling(span.TotalMilliseconds / Math.Max(1, maxPoints) / tier) * tier);
        long from = Ms(fromUtc), to = Ms(toUtc);

        // Raw samples are collected per bucket and folded into aggregates once all rows are read.
        var raw = new Dictionary<(long B, string Addr, TargetRole Role), List<double?>>();
        // Aggregates grouped by bucket index and target, ready to be merged into points.
        var cells = new Dictionary<(long B, string Addr, TargetRole Role), List<Agg>>();

        // Bucket index counted from the window start, so bucket k covers from + k * bucket up to
        // the next bucket.
        void AddRaw(long t, string a, TargetRole role, double? v)
        {
            var k = ((t - from) / bucket, a, role);
            if (!raw.TryGetValue(k, out var l)) raw[k] = l = new();
            l.Add(v);
        }
        void AddAgg(long t, string a, TargetRole role, Agg g)
        {
            var k = ((t - from) / bucket, a, role);
            if (!cells.TryGetValue(k, out var l)) cells[k] = l = new();
            l.Add(g);
        }

        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.Parameters.AddWithValue("$a", from);
            cmd.Parameters.AddWithValue("$b", to);
            if (source == Source.Raw)
            {
                cmd.CommandText = "SELECT s.t, g.address, g.role, s.rtt FROM samples s JOIN targets g ON g.id=s.target WHERE s.t >= $a AND s.t < $b AND (s.flags & 2) = 0 ORDER BY s.t;";
                using var r = cmd.ExecuteReader();
                while (r.Read()) AddRaw(r.GetInt64(0), r.GetString(1), (TargetRole)r.GetInt32(2), r.IsDBNull(3) ? null : r.GetDouble(3));
            }
            else
            {
                string table = source == Source.Minutes ? "minutes" : "hours";
                cmd.CommandText = $"SELECT m.t, g.address, g.role, m.sent, m.lost, m.rtt_sum, m.rtt_min, m.rtt_max, m.p50, m.p95, m.jit_sum, m.jit_n FROM {table} m JOIN targets g ON g.id=m.target WHERE m.t >= $a AND m.t < $b;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) AddAgg(r.GetInt64(0), r.GetString(1), (TargetRole)r.GetInt32(2), ReadAgg(r, 3));

                // Data not yet rolled up into this tier is read from the tier below.
                long boundary = ReadMeta(c, source == Source.Minutes ? "agg_minute" : "agg_hour") ?? from;
                // A second command with its own parameters, because the first still has a reader
                // and SQL text tied to the main tier.
                using var cmd2 = c.CreateCommand();
                cmd2.Parameters.AddWithValue("$a", Math.Max(from, boundary));
                cmd2.Parameters.AddWithValue("$b", to);
                // For hours the gap is filled from minute rows; for minutes it is filled from raw
                // samples using the same flag filter.
                if (source == Source.Hours)
                {
                    cmd2.CommandText = "SELECT m.t, g.address, g.role, m.sent, m.lost, m.rtt_sum, m.rtt_min, m.rtt_max, m.p50, m.p95, m.jit_sum, m.jit_n FROM minutes m JOIN targets g ON g.id=m.target WHERE m.t >= $a AND m.t < $b;";
                    using var r = cmd2.ExecuteReader();
                    while (r.Read()) AddAgg(r.GetInt64(0), r.GetString(1), (TargetRole)r.GetInt32(2), ReadAgg(r, 3));
                }
                else
                {
                    cmd2.CommandText = "SELECT s.t, g.address, g.role, s.rtt FROM samples s JOIN targets g ON g.id=s.target WHERE s.t >= $a AND s.t < $b AND (s.flags & 2) = 0 ORDER BY s.t;";
                    using var r = cmd2.ExecuteReader();
                    while (r.Read()) AddRaw(r.GetInt64(0), r.GetString(1), (TargetRole)r.GetInt32(2), r.IsDBNull(3) ? null : r.GetDouble(3));
                }
            }
        }

        // Samples not yet flushed are read straight from the pending buffer.
        if (source != Source.Hours)
        {
            // Pending ticks are read from a copy taken under the buffer lock. Hour queries skip
            // them because their gap is filled from minute rows, which pending data has not
            // reached.
            foreach (var t in PendingSnapshot())
            {
                // Ticks flagged IsSettling are left out here, as they are in GetTargetStats.
                if (t.IsSettling) continue;
                long ms = Ms(t.TimeUtc);
                if (ms < from || ms >= to) continue;
                foreach (var r in t.Results) AddRaw(ms, r.Address, r.Role, r.RttMs);
            }
        }

        // Each bucket's raw samples become one aggregate, stored next to any aggregates from
        // stored rows for the same bucket and target.
        foreach (var ((b, addr, role), rtts) in raw)
            AddAggKey(cells, ((b, addr, role)), FromRaw(rtts));

        return cells.GroupBy(kv => kv.Key.B).OrderBy(g => g.Key).Select(g =>
        {
            // Merges each target's parts into one aggregate per bucket.
            var per = g.Select(kv => (kv.Key.Addr, kv.Key.Role, Agg: FromAggs(kv.Value))).ToList();
            var pub = per.Where(x => x.Role == TargetRole.Public).ToList();
            var gw = per.Where(x => x.Role == TargetRole.Gateway).ToList();
            // Sent count and loss come only from public targets; gateway targets add only their
            // own median.
            int sent = pub.Sum(x => x.Agg.Sent), lost = pub.Sum(x => x.Agg.Lost);
            // The point's median is the lowest per-target median among public targets. NaN stands
            // for none and becomes null below.
            double med = pub.Where(x => x.Agg.P50 is not null).Select(x => x.Agg.P50!.Value).DefaultIfEmpty(double.NaN).Min();
            double gwMed = gw.Where(x => x.Agg.P50 is not null).Select(x => x.Agg.P50!.Value).DefaultIfEmpty(double.NaN).Min();
            // A bucket with no public probes reports 0 percent loss and a count of 0. Buckets with
            // no rows at all produce no point.
            return new SeriesPoint(FromMs(from + g.Key * bucket),
                double.IsNaN(med) ? null : med, double.IsNaN(gwMed) ? null : gwMed,
                sent == 0 ? 0 : 100.0 * lost / sent, sent);
        }).ToList();

        static void AddAggKey(Dictionary<(long B, string Addr, TargetRole Role), List<Agg>> cells, (long, string, TargetRole) key, Agg a)
        {
            if (!cells.TryGetValue(key, out var l)) cells[key] = l = new();
            l.Add(a);
        }
    }

    /// <summary>
    /// Copies the pending ticks under the buffer lock so readers can scan them without holding it.
    /// </summary>
    private List<LiveTick> PendingSnapshot() { lock (_buf) return _pendingTicks.ToList(); }

    /// <summary>
    /// Returns events that overlap the window, with pending versions replacing stored ones by id,
    /// sorted by start.
    /// </summary>
    public IReadOnlyList<LiveEvent> GetEvents(DateTime fromUtc, DateTime toUtc)
    {
        var acc = new Dictionary<string, LiveEvent>();
        long from = Ms(fromUtc), to = Ms(toUtc);
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Overlap test: starts before the window ends and ends at or after it begins. An open
            // event is treated as lasting until the window end.
            cmd.CommandText = "SELECT id, kind, start, end, scope, peak, baseline, loss, detail FROM events WHERE start < $b AND COALESCE(end, $b) >= $a;";
            cmd.Parameters.AddWithValue("$a", from);
            cmd.Parameters.AddWithValue("$b", to);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                acc[r.GetString(0)] = new LiveEvent
                {
                    Id = r.GetString(0), Kind = (LiveEventKind)r.GetInt32(1), StartUtc = FromMs(r.GetInt64(2)),
                    EndUtc = r.IsDBNull(3) ? null : FromMs(r.GetInt64(3)), Scope = (OutageScope)r.GetInt32(4),
                    PeakMs = r.IsDBNull(5) ? null : r.GetDouble(5), BaselineMs = r.IsDBNull(6) ? null : r.GetDouble(6),
                    LossPct = r.IsDBNull(7) ? null : r.GetDouble(7), Detail = r.IsDBNull(8) ? null : r.GetString(8),
                };
        }
        lock (_buf)
            foreach (var e in _pendingEvents.Values)
                if (e.StartUtc < toUtc && (e.EndUtc ?? toUtc) >= fromUtc) acc[e.Id] = e;
        return acc.Values.OrderBy(e => e.StartUtc).ToList();
    }

    /// <summary>Per-target summary for the window. Inside raw retention it reads raw samples
    /// exactly; otherwise it merges minute aggregates.</summary>
    public IReadOnlyList<TargetStats> GetTargetStats(DateTime fromUtc, DateTime toUtc)
    {
        // Per-target probe counts, loss, percentiles and mean jitter for the window, sorted by
        // role and then address.
        long from = Ms(fromUtc), to = Ms(toUtc);
        // Raw samples are used only when the window starts at least one minute inside raw
        // retention; otherwise merged minute rows are used.
        bool rawOnly = fromUtc >= _clock() - LiveThresholds.RawRetention + TimeSpan.FromMinutes(1);
        var list = new List<TargetStats>();
        lock (_db)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.Parameters.AddWithValue("$a", from);
            cmd.Parameters.AddWithValue("$b", to);
            if (rawOnly)
            {
                var per = new Dictionary<(string, TargetRole), List<double?>>();
                cmd.CommandText = "SELECT g.address, g.role, s.rtt FROM samples s JOIN targets g ON g.id=s.target WHERE s.t >= $a AND s.t < $b AND (s.flags & 2) = 0 ORDER BY s.t;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var k = (r.GetString(0), (TargetRole)r.GetInt32(1));
                        if (!per.TryGetValue(k, out var l)) per[k] = l = new();
                        l.Add(r.IsDBNull(2) ? null : r.GetDouble(2));
                    }
                // Samples not yet flushed count too.
                foreach (var t in PendingSnapshot().Where(t => !t.IsSettling && Ms(t.TimeUtc) >= from && Ms(t.TimeUtc) < to))
                    foreach (var r in t.Results)
                    {
                        // Pending results are added after the stored samples, so their order
                        // inside each target stays by time for the jitter sum.
                        var k = (r.Address, r.Role);
                        if (!per.TryGetValue(k, out var l)) per[k] = l = new();
                        l.Add(r.RttMs);
                    }
                foreach (var ((addr, role), rtts) in per)
                {
                    var a = FromRaw(rtts);
                    // Mean jitter is JitSum divided by JitN and is null with fewer than two
                    // answered probes. The last argument is false for raw results and true for
                    // merged results.
                    list.Add(new(addr, role, a.Sent, a.Lost, a.P50, a.P95, a.JitN > 0 ? a.JitSum / a.JitN : null, false));
                }
            }
            else
            {
                var per = new Dictionary<(string, TargetRole), List<Agg>>();
                cmd.CommandText = "SELECT g.address, g.role, m.sent, m.lost, m.rtt_sum, m.rtt_min, m.rtt_max, m.p50, m.p95, m.jit_sum, m.jit_n FROM minutes m JOIN targets g ON g.id=m.target WHERE m.t >= $a AND m.t < $b;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var k = (r.GetString(0), (TargetRole)r.GetInt32(1));
                        if (!per.TryGetValue(k, out var l)) per[k] = l = new();
                        l.Add(ReadAgg(r, 2));
                    }
                foreach (var ((addr, role), parts) in per)
                {
                    var a = FromAggs(parts);
                    // Percentiles here come from WeightedPercentile over the minute rows. This
                    // branch reads no pending ticks and no samples newer than the minute
                    // watermark.
                    list.Add(new(addr, role, a.Sent, a.Lost, a.P50, a.P95, a.JitN > 0 ? a.JitSum / a.JitN : null, true));
                }
            }
        }
        return list.OrderBy(s => s.Role).ThenBy(s => s.Address, StringComparer.Ordinal).ToList();
    }

    // ---------------------------------------------------------------- helpers

    public static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    /// <summary>
    /// Inverse of Ms; the result has DateTimeKind.Utc.
    /// </summary>
    public static DateTime FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

    /// <summary>
    /// Microsoft.Data.Sqlite runs every statement in the text, so several semicolon-separated
    /// statements can be passed at once.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, with SQL NULL as null. Integer results come back
    /// as long, which the "is long" checks above rely on.
    /// </summary>
    private static object? Scalar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public void Dispose()
    {
        // Writes whatever is still buffered and ignores failures, so Dispose does not throw. No
        // connection stays open between calls, so there is nothing else to close.
        try { Flush(); } catch { }
    }

    /// <summary>
    /// Signals a file written by a newer schema. It derives from IOException, and Initialize
    /// catches it to quarantine the file as "newer".
    /// </summary>
    private sealed class IncompatibleVersionException : IOException
    {
        public IncompatibleVersionException(string m) : base(m) { }
    }
}
