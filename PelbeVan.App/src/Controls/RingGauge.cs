/*
 * Draws a 0..1 value as a ring: a track ellipse, then a clockwise arc from twelve o'clock whose
 * length follows the private Shown property rather than Value. Loading the control and changing
 * Value both call Animate, which either snaps Shown to the clamped target or eases it there. Shown
 * redraws on every change, so each animation step re-runs OnRender.
 */
using System.Windows;
using System.Windows.Media;
using PelbeVan.App.Infrastructure;

namespace PelbeVan.App.Controls;

/// <summary>Completion ring: draws a 0..1 value as a clockwise arc over a faint track.</summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Value has no AffectsRender flag, so a new Value reaches the screen only through Shown, which
    /// OnValueChanged sets or animates.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new PropertyMetadata(0D, OnValueChanged));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.Gold, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(7D, FrameworkPropertyMetadataOptions.AffectsRender));

    // The value the ring DRAWS - animates toward Value, from 0 on load, so the ring fills
    // instead of flashing.
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(nameof(Shown), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0D, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    internal double Shown => (double)GetValue(ShownProperty);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((RingGauge)d).Animate(fromZero: false);

    public RingGauge()
    {
        // A Value set before load snaps Shown because IsLoaded is still false; with motion
        // enabled, this call then replays the fill from 0.
        Loaded += (_, _) => Animate(fromZero: true);
    }

    private void Animate(bool fromZero)
    {
        var target = Math.Clamp(Value, 0, 1);
        if (!Motion.Enabled || !IsLoaded)
        {
            // Reduced Motion / not loaded yet: snap straight to the target.
            BeginAnimation(ShownProperty, null);
            SetValue(ShownProperty, target);
            return;
        }

        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            target, TimeSpan.FromMilliseconds(fromZero ? 900 : 450))
        {
            EasingFunction = Motion.Ease
        };
        // Without From, the animation starts at the current Shown, so a change mid-animation
        // continues from where the ring is.
        if (fromZero)
        {
            anim.From = 0;
        }

        BeginAnimation(ShownProperty, anim);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size < 8)
        {
            return;
        }

        var t = Thickness;
        // The pen is centred on the path, so the radius is inset by half the thickness: size 60
        // and thickness 7 give radius 26.5, with the outer edge at 30.
        var radius = (size - t) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        // Track under the stroke: the theme's soft text brush, else a faint white.
        var track = TryFindResource("TextSoftBrush") as Brush
                    ?? new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
        var trackPen = new Pen(track, t);
        trackPen.Freeze();
        dc.DrawEllipse(null, trackPen, center, radius, radius);

        var value = Math.Clamp(Shown, 0, 1);
        if (value <= 0.001)
        {
            return;
        }

        var pen = new Pen(Stroke, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();

        // An arc whose end meets its start would draw nothing, so a full ring is drawn as an
        // ellipse.
        if (value >= 0.999)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        // Sweep clockwise from 12 o'clock - arc geometry, not a rotated ellipse.
        var angle = value * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        // At value 0.25 the angle is π/2 and the end lands at three o'clock; above 0.5 the
        // large-arc flag below makes the sweep exceed 180 degrees.
        var end = new Point(center.X + (radius * Math.Sin(angle)), center.Y - (radius * Math.Cos(angle)));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            ctx.ArcTo(end, new Size(radius, radius), 0, value > 0.5,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
        }

        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
