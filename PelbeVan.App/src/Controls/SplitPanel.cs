using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.App.Controls;

/// <summary>Two children side by side, with the SECOND one at a fixed, fractional or
/// desired width. Below <see cref="StackBelow"/> the pair stacks vertically instead.</summary>
public sealed class SplitPanel : Panel
{
    /// <summary>Detail width in device-independent pixels. Wins over <see cref="SideFraction"/>.</summary>
    public static readonly DependencyProperty SideWidthProperty =
        DependencyProperty.Register(nameof(SideWidth), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Detail width as a 0..1 fraction of the available width, when no fixed
    /// <see cref="SideWidth"/> is given.</summary>
    public static readonly DependencyProperty SideFractionProperty =
        DependencyProperty.Register(nameof(SideFraction), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Gap between the two columns.</summary>
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(16D, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Gap BETWEEN THE STACKED PANELS. Default zero.</summary>
    public static readonly DependencyProperty StackGapProperty =
        DependencyProperty.Register(nameof(StackGap), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(0D, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Below this available width the pair STACKS vertically (detail under main)
    /// instead of squeezing sideways.</summary>
    public static readonly DependencyProperty StackBelowProperty =
        DependencyProperty.Register(nameof(StackBelow), typeof(double), typeof(SplitPanel),
            new FrameworkPropertyMetadata(860D, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double SideWidth
    {
        get => (double)GetValue(SideWidthProperty);
        set => SetValue(SideWidthProperty, value);
    }

    public double SideFraction
    {
        get => (double)GetValue(SideFractionProperty);
        set => SetValue(SideFractionProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public double StackGap
    {
        get => (double)GetValue(StackGapProperty);
        set => SetValue(StackGapProperty, value);
    }

    public double StackBelow
    {
        get => (double)GetValue(StackBelowProperty);
        set => SetValue(StackBelowProperty, value);
    }

    /// <summary>True once the last measure pass stacked the pair. Lets callers
    /// reorder the panels without duplicating the stacking rule.</summary>
    public bool IsStacked { get; private set; }

    /// <summary>
    /// Only the first two children take part: index 0 is main and index 1 is side. Any further
    /// children are neither measured nor arranged.
    /// </summary>
    private (UIElement? Main, UIElement? Side) Parts() =>
        (InternalChildren.Count > 0 ? InternalChildren[0] : null,
         InternalChildren.Count > 1 ? InternalChildren[1] : null);

    private double SideSize(UIElement side, double width)
    {
        if (!double.IsNaN(SideWidth))
        {
            // A fixed width is returned as given, not clamped to the available width. Main absorbs
            // the shortfall down to zero.
            return SideWidth;
        }

        if (!double.IsNaN(SideFraction) && !double.IsInfinity(width))
        {
            // The fraction applies to the width left after the gap. For example, width 1000, Gap
            // 16 and 0.3 give a side of 295.2 and a main of 688.8.
            return Math.Max(0, (width - Gap) * SideFraction);
        }

        // Neither given, or a fraction of an unbounded width: the side child's own desired width,
        // measured unbounded so a wrapping list inside does not compress its desire.
        side.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return side.DesiredSize.Width;
    }

    protected override Size MeasureOverride(Size available)
    {
        (UIElement? main, UIElement? side) = Parts();
        if (main is null)
        {
            return new Size(0, 0);
        }

        // Without a visible side the panel is just main. The side is still measured at zero so it
        // has been measured this pass.
        if (side is null || side.Visibility == Visibility.Collapsed)
        {
            side?.Measure(new Size(0, 0));
            main.Measure(available);
            return main.DesiredSize;
        }

        var width = available.Width;
        // Unbounded width never stacks because there is no width to compare. With the default 860,
        // a width of 859 stacks and 860 stays side by side.
        IsStacked = !double.IsInfinity(width) && width < StackBelow;
        if (IsStacked)
        {
            main.Measure(new Size(width, double.PositiveInfinity));
            side.Measure(new Size(width, double.PositiveInfinity));
            // The stacked panel takes the full available width and the summed heights. StackGap is
            // added only between the two panels.
            return new Size(width, main.DesiredSize.Height + StackGap + side.DesiredSize.Height);
        }

        var sideW = SideSize(side, width);
        // With unbounded width main gets unbounded width too, and the reported width becomes main
        // + Gap + side.
        var mainW = double.IsInfinity(width) ? double.PositiveInfinity : Math.Max(0, width - sideW - Gap);
        side.Measure(new Size(sideW, available.Height));
        main.Measure(new Size(mainW, available.Height));
        return new Size(double.IsInfinity(width) ? main.DesiredSize.Width + Gap + sideW : width,
            Math.Max(main.DesiredSize.Height, side.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        (UIElement? main, UIElement? side) = Parts();
        if (main is null)
        {
            return final;
        }

        if (side is null || side.Visibility == Visibility.Collapsed)
        {
            main.Arrange(new Rect(final));
            return final;
        }

        // Arrange reuses the stacking decision from the last measure pass instead of re-testing
        // the final width.
        if (IsStacked)
        {
            main.Arrange(new Rect(0, 0, final.Width, main.DesiredSize.Height));
            side.Arrange(new Rect(0, main.DesiredSize.Height + StackGap, final.Width, side.DesiredSize.Height));
            return final;
        }

        // In desired-width mode this measures the side unbounded again, then arranges it at that
        // width.
        var sideW = SideSize(side, final.Width);
        var mainW = Math.Max(0, final.Width - sideW - Gap);
        main.Arrange(new Rect(0, 0, mainW, final.Height));
        side.Arrange(new Rect(mainW + Gap, 0, sideW, final.Height));
        return final;
    }
}
