using System.Text.Json;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// How many public (published) speed tests ran today, local time. The count starts again on a
/// new day; an unreadable file counts as none used.
/// </summary>
public sealed class SpeedTestUsage
{
    public const int DailyLimit = 40;

    private readonly string _path;
    private readonly Func<DateTime> _localNow;
    private readonly object _gate = new();
    private Model _usage;

    public SpeedTestUsage(string path, Func<DateTime>? localNow = null)
    {
        _path = path;
        _localNow = localNow ?? (() => DateTime.Now);
        _usage = Load(path);
    }

    public int UsedToday
    {
        get { lock (_gate) return _usage.Day == Today ? _usage.Count : 0; }
    }

    public int RemainingToday => Math.Max(0, DailyLimit - UsedToday);

    /// <summary>Counts one test when the daily limit allows it; false, counting nothing, when not.</summary>
    public bool TryConsume()
    {
        lock (_gate)
        {
            var used = _usage.Day == Today ? _usage.Count : 0;
            if (used >= DailyLimit) return false;
            _usage = new Model { Day = Today, Count = used + 1 };
            try { DurableFile.WriteAllText(_path, JsonSerializer.Serialize(_usage)); } catch { }
            return true;
        }
    }

    private string Today => _localNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static Model Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Model>(File.ReadAllText(path)) ?? new() : new();
        }
        catch { return new Model(); }
    }

    private sealed class Model
    {
        public string? Day { get; set; }
        public int Count { get; set; }
    }
}
