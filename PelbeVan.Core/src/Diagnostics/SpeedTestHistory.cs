using System.Text.Json;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// The finished speed tests, newest first, kept in one JSON file. An unreadable file starts an
/// empty history; a failed write keeps the list in memory.
/// </summary>
public sealed class SpeedTestHistory
{
    public const int MaxItems = 50;

    private readonly string _path;
    private readonly object _gate = new();
    private List<SpeedTestRecord> _items;

    public SpeedTestHistory(string path)
    {
        _path = path;
        _items = Load(path);
    }

    /// <summary>A copy, newest first.</summary>
    public IReadOnlyList<SpeedTestRecord> Items
    {
        get { lock (_gate) return _items.ToList(); }
    }

    public void Add(SpeedTestRecord record)
    {
        lock (_gate)
        {
            _items.Insert(0, record);
            if (_items.Count > MaxItems) _items.RemoveRange(MaxItems, _items.Count - MaxItems);
            Save();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _items = new List<SpeedTestRecord>();
            Save();
        }
    }

    private void Save()
    {
        try { DurableFile.WriteAllText(_path, JsonSerializer.Serialize(_items)); } catch { }
    }

    private static List<SpeedTestRecord> Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<SpeedTestRecord>();
            var items = JsonSerializer.Deserialize<List<SpeedTestRecord>>(File.ReadAllText(path)) ?? new();
            return items.Where(r => r is not null).OrderByDescending(r => r.AtUtc).Take(MaxItems).ToList();
        }
        catch { return new List<SpeedTestRecord>(); }
    }
}
