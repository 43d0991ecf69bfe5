namespace PelbeVan.Core.Frames;

/// <summary>
/// 0.05 ms kovalı kare-süresi histogramı. 500 ms üstündeki aralıklar kare değil,
/// duraklama olarak sayılır.
/// </summary>
public sealed class FrameHistogram
{
    public const double BucketMs = 0.05, MaxFrameMs = 500;

    /// <summary>
    /// 500 / 0.05 = 10,000 buckets, plus one so that exactly 500 ms maps to index 10,000.
    /// </summary>
    private readonly int[] _buckets = new int[10_000 + 1];
    private readonly object _gate = new();
    private long _frames;
    private double _sumMs;
    public long Pauses { get; private set; }

    public long Frames { get { lock (_gate) return _frames; } }

    public void Add(double frameMs)
    {
        // Zero or negative gaps, such as repeated timestamps, are dropped.
        if (frameMs <= 0) return;
        lock (_gate)
        {
            if (frameMs > MaxFrameMs) { Pauses++; return; }   // alt-tab/loading, kare değil
            _buckets[(int)(frameMs / BucketMs)]++;
            _frames++;
            _sumMs += frameMs;
        }
    }

    public FrameStats? Stats()
    {
        lock (_gate)
        {
            // Fewer than 1000 frames give no stats.
            if (_frames < 1000 || _sumMs <= 0) return null;
            // With 5,000 frames, the 50 slowest form the 1% low.
            var bottom = Math.Max(1, _frames / 100);     // en yavaş %1
            long covered = 0;
            double sum = 0;
            for (var i = _buckets.Length - 1; i >= 0 && covered < bottom; i--)
            {
                if (_buckets[i] == 0) continue;
                var take = Math.Min(_buckets[i], bottom - covered);
                // Each frame counts at its bucket's midpoint, so a frame in bucket 500 is 25.025
                // ms.
                sum += take * ((i + .5) * BucketMs);
                covered += take;
            }
            var avg = _sumMs / _frames;
            return new(
                _sumMs / 1000,
                _frames,
                1000 / avg,
                1000 / (sum / covered),
                avg,
                Spread());
        }
    }

    /// <summary>Kovaları 16 çubuğa toplar; her çubuk binde kaç karenin oraya düştüğünü verir,
    /// SlowFrom en yavaş %1'in başladığı çubuktur.</summary>
    private FrameSpread Spread()
    {
        var floor = Math.Floor(Quantile(0.005) * 10) / 10;                                   // en hızlı binde beş → alt sınır
        // The range is at least 0.8 ms wide. For example, a floor of 6.9 and a 0.998 quantile of
        // 20.1 give 13.2 / 16 = 0.825, rounded up to 0.83.
        var step = Math.Ceiling((Math.Max(floor + 0.8, Quantile(0.998)) - floor) / FrameSpread.Bins * 100) / 100; // en yavaş ~binde ikiyi örten aralık, 16 adıma bölünüp 0.01 ms'e yuvarlanmış
        var counts = new long[FrameSpread.Bins];
        for (var b = 0; b < _buckets.Length; b++)
        {
            if (_buckets[b] == 0) continue;
            var at = (b + 0.5) * BucketMs;
            // Frames below the floor go to bar 0, and frames past the last bar go to bar 15.
            var bin = at < floor ? 0 : (int)Math.Min(FrameSpread.Bins - 1, (at - floor) / step);
            counts[bin] += _buckets[b];
        }
        // Rounding each bar separately means the bars may not add up to exactly 1000.
        var hist = counts.Select(c => (int)Math.Round(c * 1000.0 / _frames)).ToArray();

        // %1 satırıyla aynı sınır: en yavaş %1'in başladığı kare süresi
        var bottom = Math.Max(1, _frames / 100);
        // With 5,000 frames, the bucket of the 4,951st fastest frame is the first slow one.
        var skip = _frames - bottom + 1;   // oradan aşağıdakiler dahil değil
        var pctMs = MaxFrameMs;
        for (long c = 0, b = 0; b < _buckets.Length; b++)
        {
            c += _buckets[b];
            if (c >= skip) { pctMs = (b + .5) * BucketMs; break; }
        }
        var bad = (int)Math.Clamp(Math.Floor((pctMs - floor) / step), 0, FrameSpread.Bins - 1);

        return new(floor, step, hist, bad);
    }

    private double Quantile(double q)
    {
        var rank = (long)Math.Ceiling(_frames * q);
        long seen = 0;
        for (var i = 0; i < _buckets.Length; i++)
            if ((seen += _buckets[i]) >= Math.Max(1, rank)) return (i + 1) * BucketMs;
        return MaxFrameMs;
    }
}
