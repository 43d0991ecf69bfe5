using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelbeVan.App.Infrastructure;

namespace PelbeVan.App.Controls;

/// <summary>
/// Latency history: a window of samples drawn as a smoothed accent line over a soft gradient fill, against four labelled hairlines. Missed samples are tick-marked at the floor rather than drawn as dips to zero — a drop to 0 ms on a refused connection would be a
/// lie dressed as a measurement. A peak that stands well clear of the window's median gets a dashed drop line and a label with its value and, when `EndTime` is set, the wall-clock time it was taken at. Heights are scaled against a ceiling derived from the window's own peak.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<double?>), typeof(LineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(LineChart),
            new FrameworkPropertyMetadata("ms", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty WindowProperty =
        DependencyProperty.Register(nameof(Window), typeof(int), typeof(LineChart),
            new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Wall-clock time of the LAST sample in the series. EndTime therefore sets where the right edge of the plot sits on the clock.
    /// </summary>
    public static readonly DependencyProperty EndTimeProperty =
        DependencyProperty.Register(nameof(EndTime), typeof(DateTime?), typeof(LineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Seconds between consecutive samples, used to convert a peak's index into an offset from EndTime.
    /// </summary>
    public static readonly DependencyProperty StepSecondsProperty =
        DependencyProperty.Register(nameof(StepSeconds), typeof(double), typeof(LineChart),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The trace draws itself left to right on entry. TryReveal animates this value from 0 to 1 and OnRender clips the plot to it.
    /// </summary>
    public static readonly DependencyProperty RevealProperty =
        DependencyProperty.Register(nameof(Reveal), typeof(double), typeof(LineChart),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    // Two families in the bundle, so two typefaces. Everything the chart draws is one of two registers.
    private static readonly Typeface Face = new(
        new FontFamily(new Uri("pack://application:,,,/PelbeVan;component/"), "./Fonts/#Figtree, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(
        new FontFamily(new Uri("pack://application:,,,/PelbeVan;component/"), "./Fonts/#Chakra Petch, Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public IReadOnlyList<double?>? Series
    {
        get => (IReadOnlyList<double?>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public int Window
    {
        get => (int)GetValue(WindowProperty);
        set => SetValue(WindowProperty, value);
    }

    public DateTime? EndTime
    {
        get => (DateTime?)GetValue(EndTimeProperty);
        set => SetValue(EndTimeProperty, value);
    }

    public double StepSeconds
    {
        get => (double)GetValue(StepSecondsProperty);
        set => SetValue(StepSecondsProperty, value);
    }

    public double Reveal
    {
        get => (double)GetValue(RevealProperty);
        set => SetValue(RevealProperty, value);
    }

    // Set once the entry sweep has started; cleared on Loaded so a chart shown again sweeps again.
    private bool _revealed;

    /// <summary>
    /// The handler runs on every Loaded, so a chart that leaves the tree and comes back sweeps
    /// again. A Series set before load is also picked up here, because TryReveal refuses to run
    /// until IsLoaded.
    /// </summary>
    public LineChart() => Loaded += (_, _) => { _revealed = false; TryReveal(); };

    private void TryReveal()
    {
        // With fewer than two samples there is nothing to sweep. _revealed stays false, so a later
        // Series assignment can still start the sweep.
        if (_revealed || Series is not { Count: > 1 })
            return;
        if (!IsLoaded)
            return;
        // This is set before the Motion check, so with motion off the method does not retry on
        // every Series change. Reveal then keeps its default of 1.
        _revealed = true;
        // Reduced motion snaps: the trace simply appears.
        if (!Motion.Enabled)
            return;
        // HoldEnd keeps the animated value at 1 after 900 ms. The animation outranks any local
        // Reveal value for as long as it is held.
        BeginAnimation(RevealProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = Motion.Ease,
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
            });
    }

    // The series is replaced wholesale rather than mutated in place, so a change of the property is the signal to reveal.
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (ReferenceEquals(e.Property, SeriesProperty))
            TryReveal();
    }

    /// <summary>
    /// The fallback is used both when the key is absent and when the resource is not a Brush.
    /// </summary>
    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below this size the labels cannot fit, so nothing is drawn, not even the grid.
        if (w < 80 || h < 40)
            return;

        var grid = new Pen(Res("LineBrush", Brushes.DimGray), 1);
        grid.Freeze();
        var ink = Res("AccentBrush", Brushes.Gold);
        var amber = Res("WarnBrush", Brushes.DarkOrange);
        var bad = Res("BadBrush", Brushes.IndianRed);
        var quiet = Res("FaintBrush", Brushes.Gray);
        // Device scale, read once per pass, so every FormattedText below measures
        // in the same units it is drawn in.
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // The floor of 10 also keeps X's divisor (window - 1) from reaching zero.
        int window = Math.Max(10, Window);
        var data = Series ?? Array.Empty<double?>();
        if (data.Count > window)
            data = data.Skip(data.Count - window).ToList();

        // Valid samples only: a miss counts toward neither the peak nor the median.
        var points = data.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // A window with no valid samples gives peak 0, so the ceiling falls to its floor of 30.
        double peak = points.DefaultIfEmpty(0).Max();

        // Top of the ceiling: the window's own peak with headroom, on a 15 ms step, never below 30.
        double top = Math.Max(30, Math.Ceiling(peak * 1.25 / 15) * 15);
        // This is measured only for its width. It is the same text the top hairline label prints.
        var lab = new FormattedText($"{top:0} {Unit}", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, 11, quiet, dip);

        // The hairline labels are drawn at right + 10, so 12 leaves 2 px beyond the widest label.
        double left = 0, right = w - lab.Width - 12;   // the ceiling label needs its own strip at the right edge
        double bottom = 22, baseY = h - 6;
        double plotW = right - left, plotH = baseY - bottom;

        // The newest sample is pinned to the right edge, with a fixed step of plotW / (window -
        // 1). A series shorter than the window therefore hugs the right and leaves the left empty.
        double X(int index) => right - (data.Count - 1 - index) * (plotW / (window - 1));
        double Y(double v) => baseY - (Math.Min(v, top) / top) * plotH;

        // four hairlines and their labels; the top one carries the unit.
        for (int i = 0; i <= 3; i++)
        {
            // `bottom` is the top margin in screen terms. i = 0 is the highest hairline and
            // carries the full ceiling value.
            double yv = bottom + plotH * i / 3;
            dc.DrawLine(grid, new Point(left, yv), new Point(right, yv));
            double val = top * (1 - i / 3.0);
            var t = new FormattedText(i == 0 ? $"{val:0} {Unit}" : $"{val:0}",
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, 11, quiet, dip);
            dc.DrawText(t, new Point(right + 10, yv - t.Height / 2));
        }

        // With no samples only the grid and labels are drawn.
        if (data.Count == 0)
            return;

        // Each run of valid samples becomes its own smoothed stroke and its own band
        // filled down to the base line; missed samples split the runs.
        var fill = new StreamGeometry();
        var stroke = new StreamGeometry();
        using (var fx = fill.Open())
        using (var sx = stroke.Open())
        {
            for (int i = 0; i < data.Count;)
            {
                if (data[i] is null) { i++; continue; }
                int s = i;
                while (i < data.Count && data[i] is not null) i++;
                int e = i - 1;
                var run = new List<Point>(e - s + 1);
                for (int k = s; k <= e; k++) run.Add(new Point(X(k), Y(data[k]!.Value)));

                sx.BeginFigure(run[0], false, false);
                Curves.Smooth(sx, run, bottom, baseY, stroked: true);

                // The band starts on the base line under the first point and is closed back along
                // the base line below the last one.
                fx.BeginFigure(new Point(run[0].X, baseY), isFilled: true, isClosed: true);
                fx.LineTo(run[0], false, false);
                Curves.Smooth(fx, run, bottom, baseY, stroked: false);
                fx.LineTo(new Point(run[^1].X, baseY), false, false);
            }
        }
        fill.Freeze(); stroke.Freeze();

        // The fill rides the Reveal sweep too.
        double reveal = Math.Clamp(Reveal, 0, 1);
        // The clip covers the fill, stroke, miss ticks, peak marker and live dot. The extra 6 px
        // keeps the round cap at the right edge whole when reveal is 1. It must be matched by the
        // Pop at the end.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, left + plotW * reveal + 6, h)));
        // At angle 90 the gradient runs top to bottom, fading to fully transparent toward the
        // base.
        var band = new LinearGradientBrush(Color.FromArgb(0x48, 0xFF, 0xD4, 0x47), Color.FromArgb(0x00, 0xFF, 0xD4, 0x47), 90);
        band.Freeze();
        dc.DrawGeometry(band, null, fill);
        var pen = new Pen(ink, 2)
        {
            LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        dc.DrawGeometry(null, pen, stroke);

        var missed = new Pen(bad, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        missed.Freeze();
        for (int i = 0; i < data.Count; i++)
            if (data[i] is null)
                dc.DrawLine(missed, new Point(X(i), baseY - 10), new Point(X(i), baseY));

        // Peak annotation: a dashed drop line at the observed maximum plus a value label, so the reader sees how transient a spike is. Only when the peak stands well clear of the window's median — at least double it and 10 ms above it; drawing one on a flat line is noise. The label sits above the point, and its horizontal position is clamped so it never escapes the plot.
        if (points.Count >= 10)
        {
            var ordered = points.OrderBy(v => v).ToList();
            // For an even count this takes the upper middle value. With 10 samples it is index 5,
            // the sixth smallest.
            double median = ordered[ordered.Count / 2];
            int pi = -1;
            // This finds the first occurrence of the peak. Null entries never compare equal.
            for (int i = 0; i < data.Count; i++)
                if (data[i] == peak)
                {
                    pi = i;
                    break;
                }
            // With median 20, a peak of 40 qualifies. With median 5, a peak of 12 is double the
            // median but only 7 above it, so it does not.
            if (pi >= 0 && peak >= 2 * median && peak - median >= 10)
            {
                var pt = new Point(X(pi), Y(peak));
                var dashed = new Pen(new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0x8A, 0x3D)), 1)
                {
                    DashStyle = new DashStyle(new double[] { 3, 4 }, 0)
                };
                dashed.Freeze();
                dc.DrawLine(dashed, pt, new Point(pt.X, baseY));
                dc.DrawEllipse(amber, new Pen(Res("SurfaceBrush", Brushes.Black), 2), pt, 4.5, 4.5);

                // Value + wall-clock time. Without EndTime there is no honest absolute time to print,
                // so the marker degrades to the value alone rather than guessing.
                string peakText = $"{peak:0} {Unit}";
                if (EndTime is { } end)
                    peakText += "  " + end.AddSeconds(-(data.Count - 1 - pi) * StepSeconds).ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentUICulture);
                var ptl = new FormattedText(peakText, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, FaceBold, 11.5, amber, dip);
                // Math.Min is applied last, so a label wider than the plot is aligned to `right`
                // and may start left of `left`.
                double ltx = Math.Min(Math.Max(left, pt.X - ptl.Width / 2), right - ptl.Width);
                // The top is floored at 0, so a label for a peak near the ceiling stays on screen,
                // even if it then overlaps the point.
                var under = new Rect(ltx - 8, Math.Max(0, pt.Y - ptl.Height - 16), ptl.Width + 16, ptl.Height + 8);
                dc.DrawRoundedRectangle(Res("RaisedBrush", Brushes.Black), new Pen(Res("LineStrongBrush", Brushes.Gray), 1), under, 6, 6);
                dc.DrawText(ptl, new Point(under.X + 8, under.Y + 4));
            }
        }

        // The live dot waits until the sweep completes. A trailing miss gets no dot.
        if (data[data.Count - 1] is { } last && reveal >= 1)
        {
            var pt = new Point(X(data.Count - 1), Y(last));
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(64, 0xFF, 0xD4, 0x47)), null, pt, 8, 8);
            dc.DrawEllipse(ink, null, pt, 4, 4);
        }

        dc.Pop();
    }
}
