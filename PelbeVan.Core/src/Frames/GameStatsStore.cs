/*
 * Keeps per-game frame-rate sessions in a JSON file and turns each finished session into a verdict
 * on whether levers help. Record stores a session under the lock and trims it to the newest ten
 * per kind (baseline or levers). It then compares the session's 1% low against the baseline
 * average, using a margin derived from the spread, and may switch levers off, saving the whole
 * dictionary before most returns. Get hands out a copy of a game's record, and LeversAllowed and
 * Unmeasurable read through it. ReportAt and SessionAt find a stored session by start time within
 * one second; ReportAt rebuilds its verdict against only the sessions stored before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Frames;

/// <summary>
/// Evidence store: per-game sessions, most recent <see cref="KeptPerKind"/> kept per kind (baseline / with levers).
/// Sessions shorter than <see cref="MinMinutes"/> are not stored; sessions without data only count as unmeasured.
/// </summary>
public sealed class GameStatsStore
{
    public const string FileName = "game.frames.json";
    public const int BaselineNeeded = 3;
    public const int TrialSessions = 3;
    public const int KeptPerKind = 10;
    public const double MinMinutes = 5;
    public const double MinMarginPct = 3;
    private readonly string _path;
    /// <summary>Guards <see cref="_games"/> and file reads/writes — <see cref="Record"/> runs on the
    /// session-end background task while <see cref="Get"/>/<see cref="SessionAt"/> run on the UI thread.</summary>
    private readonly object _gate = new();
    private Dictionary<string, GameRecord> _games;

    public GameStatsStore(string dataDir)
    {
        _path = Path.Combine(dataDir, FileName);
        _games = Load(_path);
    }

    private static Dictionary<string, GameRecord> Load(string path)
    {
        try
        {
            // A missing file or one over 1 MiB (1024 * 1024 bytes) starts the store empty instead
            // of being parsed.
            if (!File.Exists(path) || new FileInfo(path).Length > 1024 * 1024) return new();
            var d = JsonSerializer.Deserialize<Dictionary<string, GameRecord>>(File.ReadAllText(path)) ?? new();
            foreach (var r in d.Values)
            {
                // Drops sessions with minutes outside (0, 1440), fps outside (0, 2000), or a 1%
                // low more than 1% above the average; e.g. avg 60 allows a low up to 60.6, so 61
                // is dropped. An invalid Spread is nulled rather than discarding the session.
                r.Sessions = (r.Sessions ?? new()).Where(s => s is { Minutes: > 0 and < 1440, AvgFps: > 0 and < 2000, Low1Fps: > 0 and < 2000 }
                    && s.Low1Fps <= s.AvgFps * 1.01)
                    .Select(s => s.Spread is { IsValid: false } ? s with { Spread = null } : s).ToList();
            }
            // Trimming after filtering means the ten kept per kind are counted among sessions that
            // passed the checks.
            foreach (var r in d.Values) Trim(r);
            // Game ids that are empty or over 110 characters ("user:" plus an exe name) are discarded.
            return d.Where(kv => kv.Key.Length is > 0 and <= 110).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        catch { return new(); }
    }

    /// <summary>
    /// Write failures are swallowed, so memory can run ahead of the file until a later Save
    /// succeeds.
    /// </summary>
    private void Save() { try { DurableFile.WriteAllText(_path, JsonSerializer.Serialize(_games)); } catch { } }

    private static void Trim(GameRecord r)
    {
        // The reference comparer keeps sessions that are equal by value as separate entries, and
        // filtering r.Sessions preserves the original order; e.g. 12 baseline and 4 lever sessions
        // lose only the two oldest baseline ones.
        var keep = new HashSet<FrameSession>(r.Sessions.Where(s => !s.Levers).TakeLast(KeptPerKind)
            .Concat(r.Sessions.Where(s => s.Levers).TakeLast(KeptPerKind)), ReferenceEqualityComparer.Instance);
        r.Sessions = r.Sessions.Where(keep.Contains).ToList();
    }

    public GameRecord Get(string gameId)
    {
        // Returns a copied list so callers can enumerate it outside the lock while Record mutates
        // the live one.
        lock (_gate)
            return _games.TryGetValue(gameId, out var r) ? new GameRecord { Sessions = r.Sessions.ToList(), LeversOff = r.LeversOff, LeversOffReason = r.LeversOffReason, Unmeasured = r.Unmeasured } : new GameRecord();
    }

    private static IEnumerable<FrameSession> Baseline(GameRecord r) => r.Sessions.Where(s => !s.Levers).TakeLast(KeptPerKind);
    /// <summary>Black box: needs data but every session failed — never show hedged conclusions or offer to turn off.</summary>
    private static bool IsUnmeasurable(GameRecord r) => r.Unmeasured >= 2 && r.Sessions.Count == 0;
    public bool Unmeasurable(string gameId) => IsUnmeasurable(Get(gameId));

    /// <summary>
    /// Allowed once three baseline sessions exist, or when the game is unmeasurable and no baseline
    /// can ever form, unless levers were switched off.
    /// </summary>
    public bool LeversAllowed(string gameId)
    {
        var r = Get(gameId);
        return !r.LeversOff && (IsUnmeasurable(r) || Baseline(r).Count() >= BaselineNeeded);
    }

    public GameVerdict Record(string gameId, DateTime startUtc, FrameStats? stats, bool levers, double? gpuLoad, bool networkTrouble)
    {
        lock (_gate)
        {
        // The record is created before the null check, so a failed measurement still leaves an
        // entry for the Unmeasured count.
        if (!_games.TryGetValue(gameId, out var r)) _games[gameId] = r = new GameRecord();
        if (stats is null)
        {
            // Two failures with no stored sessions make the game unmeasurable; any stored session
            // resets this count below.
            r.Unmeasured++;
            Save();
            return new GameVerdict(Verdict.NotMeasured, null, Baseline(r).Count(), null, null, MinMarginPct, networkTrouble ? GameLimit.Connection : GameLimit.Unknown, false);
        }
        var session = new FrameSession(startUtc, stats.Minutes, levers, Math.Round(stats.AvgFps, 1), Math.Round(stats.Low1Fps, 1), Math.Round(stats.AvgFrameMs, 2), gpuLoad,
            stats.Spread is { IsValid: true } sp ? sp : null);
        // Network trouble outranks GPU load; load 95 gives Gpu, 40 gives CpuOrGame, null gives
        // Unknown.
        var limit = networkTrouble ? GameLimit.Connection : gpuLoad is >= 90 ? GameLimit.Gpu : gpuLoad is not null ? GameLimit.CpuOrGame : GameLimit.Unknown;

        // Too short/clamped: it happened, so it's not black box — but not saved.
        if (session.Minutes < MinMinutes) return new GameVerdict(Verdict.TooShort, session, Baseline(r).Count(), null, null, MinMarginPct, limit, false);

        r.Unmeasured = 0;
        r.Sessions.Add(session);
        // Trimming before Baseline keeps the comparison to at most ten baseline sessions.
        Trim(r);

        var baseline = Baseline(r).ToList();
        if (!levers)
        {
            Save();
            return new GameVerdict(Verdict.Baseline, session, baseline.Count, null, null, MinMarginPct, limit, false);
        }
        // A lever session with nothing to compare against is kept but judged NoChange.
        if (baseline.Count == 0)
        {
            Save();
            return new GameVerdict(Verdict.NoChange, session, 0, null, null, MinMarginPct, limit, false);
        }

        var bLow = baseline.Average(b => b.Low1Fps);
        var bAvg = baseline.Average(b => b.AvgFps);
        if (bLow <= 0 || bAvg <= 0)
        {
            Save();
            return new GameVerdict(Verdict.NoChange, session, baseline.Count, null, null, MinMarginPct, limit, false);
        }

        // Margin from baseline spread, doubled: no gain verdict without clear margin.
        var scatter = baseline.Count > 1 ? Math.Sqrt(baseline.Sum(b => Math.Pow(b.Low1Fps - bLow, 2)) / (baseline.Count - 1)) : 0;
        // Example: baseline lows 50, 52, 54 give bLow 52 and sample deviation 2, so 2 * 2 / 52 *
        // 100 ≈ 7.7%, which beats the 3% floor.
        var margin = Math.Max(MinMarginPct, 2 * scatter / bLow * 100);
        var deltaLow = (session.Low1Fps - bLow) / bLow * 100;
        var deltaAvg = (session.AvgFps - bAvg) / bAvg * 100;

        // Thresholds are asymmetric: with margin 7.7, Gain needs above +7.7% but Worse needs below
        // -15.4%; anything between is NoChange.
        var verdict = deltaLow > margin ? Verdict.Gain : deltaLow < -Math.Max(10, 2 * margin) ? Verdict.Worse : Verdict.NoChange;
        var autoOff = false;

        // A single Worse session switches levers off at once and skips the trial check.
        if (verdict == Verdict.Worse) { r.LeversOff = true; r.LeversOffReason = "worse"; autoOff = true; }
        else
        {
            // The session just added is included, so it can be the third trial session.
            var trial = r.Sessions.Where(x => x.Levers).TakeLast(TrialSessions).ToList();
            if (trial.Count >= TrialSessions)
            {
                // Margin the trial sessions must clear: data spread divided by √n.
                var evidence = Math.Max(MinMarginPct, 2 * scatter / bLow * 100 / Math.Sqrt(baseline.Count));
                // Continuing the example: evidence = max(3, 7.7 / √3 ≈ 4.4); trial lows averaging
                // 54 give +3.8%, at or under 4.4, so levers go off as "noGain". The divisor is the
                // baseline count, not the trial count.
                if ((trial.Average(x => x.Low1Fps) - bLow) / bLow * 100 <= evidence)
                { r.LeversOff = true; r.LeversOffReason = "noGain"; autoOff = true; }
            }
        }
        Save();
        return new GameVerdict(verdict, session, baseline.Count, Math.Round(deltaAvg, 1), Math.Round(deltaLow, 1), Math.Round(margin, 1), limit, autoOff);
        }
    }

    /// <summary>"I changed something" — back to open experiment: clear lever verdict and lever sessions.</summary>
    public void ResetLevers(string gameId)
    {
        lock (_gate)
        {
            if (!_games.TryGetValue(gameId, out var r)) return;
            r.LeversOff = false; r.LeversOffReason = null;
            // Baseline sessions and the Unmeasured count are left untouched.
            r.Sessions.RemoveAll(s => s.Levers);
            Save();
        }
    }

    /// <summary>Live report at <paramref name="startUtc"/>: delta and verdict against the baseline before that session (N levers).</summary>
    public FrameReport? ReportAt(DateTime startUtc, bool networkTrouble = false)
    {
        lock (_gate)
        foreach (var r in _games.Values)
        {
            // Each game's list is searched in turn, and the first session within one second of
            // startUtc is used.
            var idx = r.Sessions.FindIndex(x => Math.Abs((x.StartUtc - startUtc).TotalSeconds) < 1);
            if (idx < 0) continue;
            var s = r.Sessions[idx];
            // Only sessions stored before this one form its baseline, so reports on older sessions
            // reflect the baseline as it stood then.
            var baseline = r.Sessions.Take(idx).Where(x => !x.Levers).TakeLast(KeptPerKind).ToList();
            // n is the 1-based position among lever sessions, or 0 for a baseline session.
            var n = s.Levers ? r.Sessions.Take(idx).Count(x => x.Levers) + 1 : 0;
            var limit = (networkTrouble, s.GpuLoad) switch { (true, _) => GameLimit.Connection, (_, >= 90) => GameLimit.Gpu, (_, not null) => GameLimit.CpuOrGame, _ => GameLimit.Unknown };
            if (!s.Levers || baseline.Count == 0)
            {
                // Documented sequence: start game → start monitor (baseline) → enable levers → session 1…N.
                var before = s.Levers ? 0 : baseline.Count + 1;
                // A baseline session reports its preceding baseline count plus itself; a lever
                // session without baseline reports 0.
                return new FrameReport(s, baseline.Count > 0 ? baseline.Average(b => b.AvgFps) : null,
                    baseline.Count > 0 ? baseline.Average(b => b.Low1Fps) : null, baseline.Count > 0 ? baseline.Average(b => b.AvgFrameMs) : null, n,
                    new GameVerdict(s.Levers ? Verdict.NoChange : Verdict.Baseline, s, before, null, null, MinMarginPct, limit, false));
            }
            // Same margin and verdict rules as Record, but no trial check, no auto-off and nothing
            // saved.
            var bLow = baseline.Average(b => b.Low1Fps);
            var bAvg = baseline.Average(b => b.AvgFps);
            var scatter = baseline.Count > 1 ? Math.Sqrt(baseline.Sum(b => Math.Pow(b.Low1Fps - bLow, 2)) / (baseline.Count - 1)) : 0;
            var margin = Math.Max(MinMarginPct, 2 * scatter / bLow * 100);
            var deltaLow = (s.Low1Fps - bLow) / bLow * 100;
            var verdict = deltaLow > margin ? Verdict.Gain : deltaLow < -Math.Max(10, 2 * margin) ? Verdict.Worse : Verdict.NoChange;
            return new FrameReport(s, bAvg, bLow, baseline.Average(b => b.AvgFrameMs), n,
                new GameVerdict(verdict, s, baseline.Count, Math.Round((s.AvgFps - bAvg) / bAvg * 100, 1), Math.Round(deltaLow, 1), Math.Round(margin, 1), limit, false));
        }
        // Null when no stored session matches, as for a too-short session that Record never
        // stored.
        return null;
    }

    public FrameSession? SessionAt(DateTime startUtc)
    {
        // Searches all games and returns the first match within one second.
        lock (_gate) return _games.Values.SelectMany(g => g.Sessions).FirstOrDefault(s => Math.Abs((s.StartUtc - startUtc).TotalSeconds) < 1);
    }

    public sealed class GameRecord
    {
        public List<FrameSession> Sessions { get; set; } = new();
        public bool LeversOff { get; set; }
        public string? LeversOffReason { get; set; }
        public int Unmeasured { get; set; }
    }
}

/// <summary>
/// Delta fields stay null whenever no baseline comparison was computed.
/// </summary>
public sealed record GameVerdict(Verdict Outcome, FrameSession? Session, int BaselineCount,
    double? DeltaAvgPct, double? DeltaLow1Pct, double MarginPct, GameLimit Limit, bool LeversJustTurnedOff);
