using PelbeVan.Core.Live;

namespace PelbeVan.Core.Traffic;

/// <summary>Persists the positive deltas since the last counter sample. The first
/// sample only primes the baseline and creates no bytes. Counter resets establish a new base and
/// never subtract from history. Days use local time.</summary>
public sealed class DataUsageMeter
{
    private readonly IAdapterCounters _counters;
    private readonly HistoryStore _store;
    private readonly Func<DateTime> _localNow;
    /// <summary>
    /// Last counters per adapter id, kept only in memory, so after a restart the first sample again
    /// only primes the baseline.
    /// </summary>
    private readonly Dictionary<string, (long Sent, long Received)> _last = [];

    public DataUsageMeter(IAdapterCounters counters, HistoryStore store, Func<DateTime>? localNow = null)
    { _counters = counters; _store = store; _localNow = localNow ?? (() => DateTime.Now); }

    public void Sample()
    {
        var today = _localNow().Date;
        foreach (var a in _counters.Read())
        {
            if (_last.TryGetValue(a.Id, out var prev))
            {
                // Counter reset (reboot/adapter reconnect): the new value is the
                // interval's whole lower bound.
                long ds = a.Sent >= prev.Sent ? a.Sent - prev.Sent : a.Sent;
                long dr = a.Received >= prev.Received ? a.Received - prev.Received : a.Received;
                // Booked to the sample's local date, so an interval spanning midnight counts
                // wholly to the new day.
                _store.AddUsage(today, a.Name, ds, dr);
            }
            // Stored on the first read too, so the next sample has a base.
            _last[a.Id] = (a.Sent, a.Received);
        }
    }

    /// <summary>The current period: from the billing day if it has arrived this month,
    /// otherwise from the same day in the previous month (early in the month).</summary>
    public static DateTime PeriodStart(DateTime localToday, int resetDay)
    {
        // Clamped so the DateTime constructor never gets a day missing from a short month.
        // Example: today 3 March, reset day 15, so the period starts 15 February.
        resetDay = Math.Clamp(resetDay, 1, 28);
        var thisMonth = new DateTime(localToday.Year, localToday.Month, resetDay);
        return localToday.Date >= thisMonth ? thisMonth : thisMonth.AddMonths(-1);
    }

    public Summary Summarize(int resetDay)
    {
        var today = _localNow().Date;
        var start = PeriodStart(today, resetDay);
        var rows = _store.GetUsage(start, today);
        // Rows are matched to today by their Day string, so the store must use this yyyy-MM-dd
        // format.
        var todayKey = today.ToString("yyyy-MM-dd");
        // Per-adapter totals for the period, largest first.
        var byAdapter = rows.GroupBy(r => r.Adapter)
            .Select(g => (Name: g.Key, Sent: g.Sum(x => x.Sent), Received: g.Sum(x => x.Received)))
            .OrderByDescending(x => x.Sent + x.Received)
            .ToList();
        return new Summary(
            TodaySent: rows.Where(r => r.Day == todayKey).Sum(r => r.Sent),
            TodayReceived: rows.Where(r => r.Day == todayKey).Sum(r => r.Received),
            PeriodSent: rows.Sum(r => r.Sent),
            PeriodReceived: rows.Sum(r => r.Received),
            PeriodStart: start,
            PeriodByAdapter: byAdapter);
    }

    /// <summary>The quota notification steps through both milestones once per period: first 80%,
    /// the higher number when crossing the quota, nothing more. alreadyNotified: the highest step
    /// this period has sent (0/80/100). Only forward moves count.</summary>
    public static int QuotaLevel(long periodBytes, double quotaGb, int alreadyNotified)
    {
        if (quotaGb <= 0) return 0;
        // Quota is in decimal GB: 10 GB is 1e10 bytes, and 8.5e9 bytes gives 0.85, which is level
        // 80.
        double f = periodBytes / (quotaGb * 1e9);
        int level = f >= 1.0 ? 100 : f >= 0.8 ? 80 : 0;
        // Returns 0 when the level was already sent, so callers notify only on a nonzero result;
        // jumping straight past 80 yields 100 once.
        return level > alreadyNotified ? level : 0;
    }

    public sealed record Summary(long TodaySent, long TodayReceived, long PeriodSent, long PeriodReceived,
        DateTime PeriodStart, IReadOnlyList<(string Name, long Sent, long Received)> PeriodByAdapter)
    {
        public long PeriodTotal => PeriodSent + PeriodReceived;
        public long TodayTotal => TodaySent + TodayReceived;
    }
}
