using System.Text.Json;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Checkup;

/// Последняя проверка сети (доказательство «стало лучше»).
/// Отчёт на файлах: атомарная запись, живёт в %LocalAppData%.
public sealed class ConnectionReportStore
{
    public const string FileName = "connection.last.json";
    public const string BeforeFileName = "connection.before.json";

    // Отчёт «до» живёт ровно до следующей проверки (симметрия пары отчётов).
    public void Clear()
    {
        // Delete failures are swallowed, so the old file can survive a call to Clear.
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    private readonly string _path;

    public ConnectionReportStore(string dataDir, string fileName = FileName)
        => _path = Path.Combine(dataDir, fileName);

    public void Save(ConnectionReport r)
    {
        // Every write failure is swallowed; the caller gets no signal that nothing was saved.
        try
        {
            DurableFile.WriteAllText(_path, JsonSerializer.Serialize(
                new Model(r.AtUtc, r.WiFi, r.Router, r.Internet, r.Dns, r.Load, r.Mtu, r.LoadUp)));
        }
        catch { }
    }

    /// <c>null</c> — файла нет/битый/из будущего. Findings/вердикт в отчёт не входят.
    public ConnectionReport? Load()
    {
        try
        {
            // Files over 64 KiB are never parsed and count as absent.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 64 * 1024) return null;
            var m = JsonSerializer.Deserialize<Model>(File.ReadAllText(_path));
            // A report stamped more than one day ahead of the current UTC time counts as invalid.
            if (m is null || m.AtUtc > DateTimeOffset.UtcNow.AddDays(1)) return null;
            // Fields that Model does not store come back as null or an empty list.
            return new ConnectionReport(m.AtUtc, m.WiFi, m.Router, m.Internet, m.Dns,
                m.Load, m.Mtu, null, [], m.LoadUp, null);
        }
        catch { return null; }
    }

    private sealed record Model(DateTimeOffset AtUtc, bool WiFi, PingResult? Router,
        PingResult Internet, DnsCheck? Dns, LoadCheck? Load, MtuCheck? Mtu, LoadCheck? LoadUp);
}
