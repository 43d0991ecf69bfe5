using System.Text.Json;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Checkup;

/// <summary>
/// Remembers which point was ToDo on the previous run and whether it got fixed since.
///
/// Last states live in their own file, updated on every run, together with a
/// separate `Fixes` list.
/// </summary>
public sealed class CheckupHistory
{
    public const string FileName = "checkup.history.json";

    /// <summary>Caps the fix list — the file stays small.</summary>
    public const int MaxFixes = 50;

    readonly string _path;
    /// <summary>
    /// This guards _model. Update holds it through the file write, so two updates never interleave.
    /// </summary>
    readonly object _gate = new();

    Model _model;

    public CheckupHistory(string dataDir)
    {
        _path = Path.Combine(dataDir, FileName);

        _model = Load(_path);
    }

    private static Model Load(string path)
    {
        try
        {
            // A missing or oversized file, like a corrupt one, means starting empty.
            if (!File.Exists(path) || new FileInfo(path).Length > 256 * 1024)
                return new Model();

            var m = JsonSerializer.Deserialize<Model>(File.ReadAllText(path))
                    ?? new Model();

            // Case-insensitive keys again after loading; fix entries without a sane id
            // (empty or longer than 60 characters) are dropped.
            m.Last = new Dictionary<string, CheckupState>(m.Last ?? new(), StringComparer.OrdinalIgnoreCase);
            // Deserialization does not keep the comparer, so the dictionaries are rebuilt. Keys
            // differing only in case make this constructor throw, which empties the whole history
            // through the catch.
            m.LastToDo = new Dictionary<string, DateTime>(m.LastToDo ?? new(), StringComparer.OrdinalIgnoreCase);

            // TakeLast keeps the newest entries if the file holds more than MaxFixes.
            m.Fixes = (m.Fixes ?? new List<CheckupFix>())
                      .Where(f => f is not null && f.Id is { Length: > 0 and <= 60 })
                      .TakeLast(MaxFixes)
                      .ToList();
            return m;
        }
        catch
        {
            return new Model();
        }
    }

    public IReadOnlyList<CheckupFix> Fixes
    {
        // A copy is returned so callers never enumerate the list while Update changes it.
        get { lock (_gate) return _model.Fixes.ToList(); }
    }

    /// <summary>The newest fix for <paramref name="id"/> in the list (last one wins).</summary>
    public CheckupFix? LastFix(string id)
    {
        lock (_gate)
            return _model.Fixes.LastOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares <paramref name="items"/> with the last run, STORES the new states, and
    /// returns this run's fixes — ToDo → closed, restricted to IDs that
    /// <see cref="CheckupFixable"/> accepts. Empty list when nothing got fixed.
    /// </summary>
    public IReadOnlyList<CheckupFix> Update(IEnumerable<CheckupItem> items, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Info rows carry no state, so they are not stored.
            // Dedup by id: the first copy wins, because one id is one state.
            var now = items.Where(i => i.State != CheckupState.Info)
                           .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                           .ToDictionary(g => g.Key, g => g.First().State, StringComparer.OrdinalIgnoreCase);

            var fixes = new List<CheckupFix>();
            foreach (var (id, state) in now)
            {
                if (!CheckupFixable.Is(id)) continue;
                if (!_model.Last.TryGetValue(id, out var before) || before != CheckupState.ToDo) continue;
                if (state is CheckupState.Ok)
                    fixes.Add(new(id, nowUtc, _model.LastToDo.TryGetValue(id, out var t) ? t : null));
            }

            // Entries that vanished from the set forget their state: coming back later
            // has to count as new.
            foreach (var gone in _model.Last.Keys.Where(k => !now.ContainsKey(k)).ToList())
            {
                // An id that turned Info also lands here, since Info rows are left out of now.
                _model.Last.Remove(gone);
                _model.LastToDo.Remove(gone);
            }

            foreach (var (id, state) in now)
            {
                _model.Last[id] = state;
                if (state == CheckupState.ToDo) _model.LastToDo[id] = nowUtc;
            }

            if (fixes.Count > 0)
            {
                _model.Fixes.AddRange(fixes);
                // The oldest entries are dropped from the front. For example, 48 stored plus 5 new
                // makes 53, so 3 are removed.
                if (_model.Fixes.Count > MaxFixes)
                    _model.Fixes.RemoveRange(0, _model.Fixes.Count - MaxFixes);
            }

            // The file is saved every run because Last changes even without fixes. A failed write
            // still returns this run's fixes.
            try { DurableFile.WriteAllText(_path, JsonSerializer.Serialize(_model)); } catch { }
            return fixes;
        }
    }

    /// <summary>The on-disk representation of the history.</summary>
    private sealed class Model
    {
        public Dictionary<string, CheckupState> Last { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DateTime> LastToDo { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<CheckupFix> Fixes { get; set; } = new();
    }
}
