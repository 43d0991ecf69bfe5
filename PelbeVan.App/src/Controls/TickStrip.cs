using System.Windows;
using System.Windows.Media;

namespace PelbeVan.App.Controls;

/// <summary>Per-session tick strip, one slot per session and right-aligned: a short soft
/// stub for a slot before the series starts, a full-height bad mark for a missing value,
/// and a faded good tick for a present value.</summary>
public sealed class TickStrip : FrameworkElement
{
    /// <summary>Number of slots drawn; at least 10.</summary>
    public int Slots { get; set; } = 60;

    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<double?>), typeof(TickStrip),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double?> Series
    {
        get => (IReadOnlyList<double?>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w < 20 || h < 10)
        {
            return;
        }

        var good = TryFindResource("GoodBrush") as Brush ?? Brushes.SeaGreen;
        var bad = TryFindResource("BadBrush") as Brush ?? Brushes.IndianRed;
        var stub = TryFindResource("TextSoftBrush") as Brush ?? Brushes.DimGray;

        // A null series draws all stubs.
        var series = Series ?? Array.Empty<double?>();
        // At least 10 slots are drawn, whatever Slots holds.
        var slots = Math.Max(10, Slots);
        var slot = w / slots;
        // For example, a width of 300 and 60 slots give slot 5 and tick 2.75, centred in its slot.
        var tickW = Math.Max(1.5, slot * 0.55);

        // Right-aligned: the newest value sits in the last slot; a short series is
        // left-padded with stubs, a long one shows only its newest values.
        var pad = slots - Math.Min(slots, series.Count);
        for (var i = 0; i < slots; i++)
        {
            var x = (i * slot) + ((slot - tickW) / 2);
            var index = i - pad;
            if (index < 0)
            {
                dc.DrawRoundedRectangle(stub, null, new Rect(x, h - 6, tickW, 6), tickW / 2, tickW / 2);
                continue;
            }

            var value = series[series.Count - Math.Min(slots, series.Count) + index];
            if (!value.HasValue)
            {
                dc.DrawRoundedRectangle(bad, null, new Rect(x, 0, tickW, h), tickW / 2, tickW / 2);
                continue;
            }

            // Every PushOpacity must be paired with Pop, or the opacity leaks into later ticks.
            dc.PushOpacity(0.55);
            dc.DrawRoundedRectangle(good, null, new Rect(x, h * 0.55, tickW, h * 0.45), tickW / 2, tickW / 2);
            dc.Pop();
        }
    }
}
