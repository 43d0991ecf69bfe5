/*
 * Scales the non-null samples of Series to the control's height and draws them as smoothed curves
 * through Curves.Smooth, one figure per run of consecutive non-null samples. A sample's x position
 * comes from its index in the whole series, so a miss still takes up its horizontal slot. When
 * Fill is set, each run of two or more points also gets a band filled down to the bottom edge. The
 * bands are drawn before the line, so the stroke sits on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PelbeVan.App.Controls;

/// <summary>
/// A self-scaling trace: no axes, no labels — the headline number carries the meaning, this carries the shape. A miss is left as a gap in the path, so the trace splits into separate curves, because stitching across an outage would read as a connection the data does not support.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<double?>), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(Brushes.Gold, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double?>? Series
    {
        get => (IReadOnlyList<double?>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }
    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }
    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var series = Series ?? Array.Empty<double?>();
        // At least two samples are needed, because the x spacing divides by Count - 1.
        if (w < 10 || h < 6 || series.Count < 2)
            return;

        var values = series.Where(v => v is not null).Select(v => v!.Value).ToList();
        // One valid sample among misses draws nothing.
        if (values.Count < 2)
            return;
        double min = values.Min(), max = values.Max();
        // The minimum span keeps a flat trace from dividing by zero and keeps small wobbles from
        // stretching to full height. For example, with min 40 and max 42 the span is max(2, max(1,
        // 8.4)) = 8.4 and the floor is 41 - 4.2 = 36.8, so the trace sits in the middle band.
        double span = Math.Max(max - min, Math.Max(1, max * 0.2));
        double floor = (max + min) / 2 - span / 2;

        var line = new StreamGeometry();
        var run = new List<Point>();
        var runs = new List<List<Point>>();
        using (var ctx = line.Open())
        {
            void Flush()
            {
                if (run.Count == 0)
                    return;
                ctx.BeginFigure(run[0], isFilled: false, isClosed: false);
                // Control handles are clamped to 1..h-1, so curve overshoot stays inside the
                // element.
                Curves.Smooth(ctx, run, 1, h - 1, stroked: true);
                // A copy is stored because run is cleared and reused for the next segment.
                runs.Add(new List<Point>(run));
                run.Clear();
            }

            for (int i = 0; i < series.Count; i++)
            {
                // A miss only skips ahead, since the preceding run was already flushed when this
                // null was seen as its next sample.
                if (series[i] is not { } v)
                    continue;
                // The floor maps to h-2 and floor+span maps to 2, which leaves a 2 px margin at
                // the top and bottom.
                var pt = new Point(i * w / (series.Count - 1), h - 2 - (v - floor) / span * (h - 4));
                run.Add(pt);
                // A run ends at the next miss or at the last sample.
                if (i + 1 >= series.Count || series[i + 1] is null)
                    Flush();
            }
        }
        line.Freeze();

        if (Fill is { } f)
            foreach (var r in runs.Where(r => r.Count > 1))
            {
                var band = new StreamGeometry();
                using (var ctx = band.Open())
                {
                    // Each band is a closed figure from the bottom edge up to the run's curve and
                    // back down.
                    ctx.BeginFigure(new Point(r[0].X, h), isFilled: true, isClosed: true);
                    ctx.LineTo(r[0], false, false);
                    Curves.Smooth(ctx, r, 1, h - 1, stroked: false);
                    ctx.LineTo(new Point(r[r.Count - 1].X, h), false, false);
                }
                band.Freeze();
                dc.DrawGeometry(f, null, band);
            }

        var pen = new Pen(Stroke, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);
    }
}
