namespace PelbeVan.Core.Diagnostics
{
    /// <summary>Локальный нагрузочный тест. Заметный рост задержки под
    /// нагрузкой — сигнатура кривого буфера в модеме (bufferbloat).</summary>
    public sealed record LoadCheck(
        double IdleMs, double LoadedMs, double Mbps, string Server,
        int Samples = 0, int Lost = 0, double JitterMs = 0)
    {
        /// <summary>
        /// Clamped so a faster loaded ping grades as zero added delay rather than negative.
        /// </summary>
        public double AddedMs => Math.Max(0, LoadedMs - IdleMs);

        /// <summary>Если под нагрузкой ответила меньше чем половина проб,
        /// буфер переполнен. Без Samples (старый клиент/сервер) → false.</summary>
        public bool Saturated => Samples > 0 && Lost * 2 > Samples;

        public double LossPercent => Samples == 0 ? 0 : 100.0 * Lost / Samples;

        /// <summary>При насыщении оценка «F»: число под потерями — пиковое
        /// измерение, грейдить его по порогам нельзя.</summary>
        public string Grade => Saturated ? "F" : LatencyGrades.Bufferbloat(AddedMs);
    }

    public static class LatencyGrades
    {
        public static string Bufferbloat(double addedMs) => addedMs switch
        {
            < 5 => "A+",
            < 30 => "A",
            < 60 => "B",
            < 200 => "C",
            < 400 => "D",
            _ => "F",
        };
    }

    public sealed record MtuCheck(int PathMtu, int LocalMtu)
    {
        /// <summary>
        /// Zero means no path MTU was found and is never flagged. With local 1500, path 1492 passes
        /// and 1480 is flagged. Anything below 1400 is flagged regardless.
        /// </summary>
        public bool Anomaly => PathMtu > 0 && (PathMtu < 1400 || PathMtu < LocalMtu - 8);
    }

    public sealed record ConnectionReport(
        DateTimeOffset AtUtc, bool WiFi,
        PingResult? Router, PingResult Internet,
        DnsCheck? Dns, LoadCheck? Load, MtuCheck? Mtu,
        Localization.Text? LoadSkippedReason,
        IReadOnlyList<Finding> Findings,
        LoadCheck? LoadUp = null,
        Localization.Text? LoadUpSkippedReason = null)
    {
        /// <summary>
        /// Unmeasured findings are ignored and the highest Verdict value wins. With none measured,
        /// DefaultIfEmpty yields NotMeasured, so Max never sees an empty sequence.
        /// </summary>
        public Verdict Overall => Findings.Where(f => f.Verdict != Verdict.NotMeasured)
            .Select(f => f.Verdict).DefaultIfEmpty(Verdict.NotMeasured).Max();
    }
}
