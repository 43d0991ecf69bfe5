using PelbeVan.Core.Games;

namespace PelbeVan.Core.Checkup;

/// <summary>Сессия с частотой и временем — входные данные сравнения.</summary>
public sealed record SessionValue(DateTime StartUtc, double Value);

/// <summary>
/// Результат медианного диффа «30 дней до/после».
/// Малая выборка намеренно отвергается as-is (решение владельца): лучше «мало данных»,
/// чем ловить шум — рекламировать мы не имеем права, а навредить — тоже.
/// </summary>
public sealed record FixComparison(FixVerdict Verdict,
    int BeforeCount, int AfterCount, double? BeforeMedian, double? AfterMedian,
    double? ChangePct, double MarginPct);

/// <summary>
/// Статистический gate фиксов. Чистая логика без зависимостей на файлы/UI
/// (стандарт «якоря»): решение выносится только между медианами двух окон, а не по
/// единственному замеру «до» — иначе случайный спад фпс истолкуется как рабочий фикс.
/// </summary>
public static class FixImpact
{
    public static readonly TimeSpan Window = TimeSpan.FromDays(30);

    /// <summary>Абсолютный пол допуска на метрику — без него при нулевом MAD вердикты сводятся к сравнению 0>0.</summary>
    public const double Low1MinPct = 5.0;
    public const double AvgFpsMinPct = 3.0;
    public const double PingMinPct = 10.0;
    public const int MinSessions = 3;

    /// <summary>
    /// Медианный дифф «до/после» с допуском 2×MAD/√n;
    /// минимальный пол — на уровне межзапусковой стабильности инструмента, а не порога вмешательства.
    /// beforeEndUtc: «до» строго ДО сброса шаблона, иначе ранние замеры 30-дн.
    /// окна-после попадают в окно-до и сравнение систематически занижает эффект. Отчёт об анкоре
    /// неизвестен (null/не записан) → фоллбэк на fixedUtc: замер-вершина — следствие
    /// фикса-до, не дневная среда; считать её базой означало бы навесить на фикс относительный
    /// спад без вмешательства, которое фикс-после не в силах вернуть.
    /// </summary>
    public static FixComparison Compare(IEnumerable<SessionValue> sessions, DateTime fixedUtc,
        bool higherIsBetter, double minPct, DateTime? beforeEndUtc = null)
    {
        // The cut applies only when it falls strictly before fixedUtc; otherwise the before window
        // ends at fixedUtc.
        var end = beforeEndUtc is { } cut && cut < fixedUtc ? cut : fixedUtc;
        // Dropping non-finite and non-positive values keeps both medians above zero, so the
        // divisions below are defined.
        var all = sessions.Where(s => double.IsFinite(s.Value) && s.Value > 0).ToList();
        // The before window is [end − 30d, end) and the after window is [fixedUtc, fixedUtc +
        // 30d]. Sessions between end and fixedUtc fall in neither.
        var before = all.Where(s => s.StartUtc < end && s.StartUtc >= end - Window)
            .Select(s => s.Value).ToList();
        var after = all.Where(s => s.StartUtc >= fixedUtc && s.StartUtc <= fixedUtc + Window)
            .Select(s => s.Value).ToList();

        if (before.Count < MinSessions || after.Count < MinSessions)
            return new FixComparison(FixVerdict.TooFewData, before.Count, after.Count,
                Median(before), Median(after), null, minPct);

        // Both lists hold at least MinSessions values here, so the medians and MADs are never
        // null.
        double b = Median(before)!.Value, a = Median(after)!.Value;
        double change = (a - b) / b * 100.0;
        // The 1.4826 factor turns MAD into a normal-sigma estimate. The larger relative spread of
        // the two windows is used.
        double sigma = Math.Max(Mad(before) / b, Mad(after) / a) * 1.4826 * 100.0;
        // For example, a sigma of 5% with 4 and 4 sessions gives 2·5·√0.5 ≈ 7.1, which beats a 3%
        // floor.
        double limit = Math.Max(minPct, 2.0 * sigma * Math.Sqrt(1.0 / before.Count + 1.0 / after.Count));

        return new FixComparison(
            Math.Abs(change) <= limit ? FixVerdict.Neutral
            : (change > 0) == higherIsBetter ? FixVerdict.Improved : FixVerdict.Regressed,
            before.Count, after.Count, Math.Round(b, 1), Math.Round(a, 1), Math.Round(change, 1),
            Math.Round(limit, 1));
    }

    public static double? Median(IReadOnlyList<double> v)
    {
        if (v.Count == 0) return null;
        var s = v.OrderBy(x => x).ToList();
        // With an even count, the two middle values are averaged, so [1,2,3,4] gives 2.5.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
    }

    private static double Mad(IReadOnlyList<double> v)
    {
        double m = Median(v)!.Value;
        return Median(v.Select(x => Math.Abs(x - m)).ToList())!.Value;
    }
}
