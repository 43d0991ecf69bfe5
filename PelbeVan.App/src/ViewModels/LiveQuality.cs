using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.ViewModels;

/// <summary>
/// Penilaian kualitas koneksi untuk topbar Home dan ikon tray, dibaca dari
/// tick live yang sudah ada.
/// </summary>
public static class LiveQuality
{
	/// <summary>Lebar jendela yang dinilai.</summary>
	public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

	/// <summary>
	/// Satu nilai per tick yang tidak sedang settling: null saat tanpa jaringan,
	/// selain itu ping host publik tercepat.
	/// </summary>
	public static IEnumerable<double?> BestSeries(IEnumerable<LiveTick> ticks) =>
		ticks.Where(t => !t.IsSettling)
			.Select(t => t.IsNoNetwork ? null : t.BestPublicMs);

	public static Result Evaluate(IReadOnlyList<LiveTick> recent, DateTime nowUtc)
	{
		// Ticks older than Window are skipped. A tick stamped after nowUtc gives a negative gap
		// and is kept.
		var stats = PingStats.Compute(BestSeries(recent.Where(t => nowUtc - t.TimeUtc <= Window)));
		var (textKey, key) = ConnectionQuality.Evaluate(stats);
		return new(textKey, key, stats);
	}

	public sealed record Result(string TextKey, string Key, PingStats Stats);

	/// <summary>Format <c>Tray.Line</c>, dipakai tooltip dan tip tray.</summary>
	public static string Line(PingStats s)
	{
		// Avg needs one answer and jitter needs two, and loss needs one sent. For example, Sent 5
		// and Lost 4 leave 1 answered, so avg is shown and jitter is a dash.
		var answered = s.Sent - s.Lost;
		return Loc.F("Tray.Line",
			answered > 0 ? s.AvgMs.ToString("0", Loc.Culture) : "—",
			answered > 1 ? s.JitterMs.ToString("0.0", Loc.Culture) : "—",
			s.Sent > 0 ? s.LossPercent.ToString("0.#", Loc.Culture) : "—");
	}
}
