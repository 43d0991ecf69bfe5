using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.App.Controls;

/// <summary>Uniform-column layout that reports the full available width, not the packed content width.</summary>
/// <remarks>
/// Columns follow from <see cref="MinItemWidth"/> and <see cref="Spacing"/>. They are then
/// rebalanced so the last row is as full as possible. Every item in a column gets the same
/// width, and every item in a row gets the height of that row's tallest item.
/// </remarks>
public sealed class AdaptiveGrid : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(AdaptiveGrid),
            new FrameworkPropertyMetadata(180D, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(AdaptiveGrid),
            new FrameworkPropertyMetadata(16D, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <remarks>Collapsed children leave no slot.</remarks>
    private List<UIElement> Visible() =>
        InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    private int Columns(int count, double width)
    {
        // An empty panel still reports one column, so callers never divide by zero.
        if (count == 0)
        {
            return 1;
        }

        // Unbounded width gives one column per item, which matches the single-row unbounded
        // measure. The column count is clamped to at least 1 and at most the item count. The extra
        // Spacing in the numerator reflects that n columns need only n-1 gaps. For example, at
        // width 800 with 180 and 16: 816 / 196 = 4.16, which gives 4 columns.
        var hypothetical = double.IsInfinity(width)
            ? count
            : Math.Clamp((int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)), 1, count);

        // Rebalance: with 5 items and 4 desired columns the last row would hold ONE item.
        // The fewest COLUMNS at the same row count leaves the last row as full as it can
        // get (5 -> 2 rows of 3 and 2).
        var rows = (int)Math.Ceiling((double)count / hypothetical);
        // With 9 items and 4 desired columns there are 3 rows, so 3 columns are used. With 10
        // items there are still 3 rows, and 4 columns remain.
        return (int)Math.Ceiling((double)count / rows);
    }

    private double ItemWidth(int cols, double width) =>
        Math.Max(0, (width - ((cols - 1) * Spacing)) / cols);

    protected override Size MeasureOverride(Size available)
    {
        // Collapsed children are measured at zero so every child gets a measure pass even though
        // it takes no slot.
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed)
            {
                c.Measure(new Size(0, 0));
            }
        }

        var visible = Visible();
        if (visible.Count == 0)
        {
            return new Size(0, 0);
        }

        var cols = Columns(visible.Count, available.Width);
        if (double.IsInfinity(available.Width))
        {
            // Unbounded: every item on its own column, one row, width its own.
            var totalW = 0D;
            var rowH = 0D;
            foreach (UIElement c in visible)
            {
                c.Measure(available);
                totalW += c.DesiredSize.Width;
                rowH = Math.Max(rowH, c.DesiredSize.Height);
            }

            return new Size(totalW + ((visible.Count - 1) * Spacing), rowH);
        }

        // For example, 4 columns at width 800 with Spacing 16 give (800 - 48) / 4 = 188 per item.
        var itemW = ItemWidth(cols, available.Width);
        var height = 0D;
        for (var start = 0; start < visible.Count; start += cols)
        {
            var rowH = 0D;
            for (var k = start; k < Math.Min(visible.Count, start + cols); k++)
            {
                // Items get the column width but unbounded height, so wrapping content reports its
                // true height at that width.
                visible[k].Measure(new Size(itemW, double.PositiveInfinity));
                rowH = Math.Max(rowH, visible[k].DesiredSize.Height);
            }

            // Spacing goes between rows only, never above the first row.
            height += rowH + (start > 0 ? Spacing : 0);
        }

        // The whole point: OUR width, not the packed content width.
        return new Size(available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var visible = Visible();
        if (visible.Count == 0)
        {
            return final;
        }

        var cols = Columns(visible.Count, final.Width);
        var itemW = ItemWidth(cols, final.Width);
        var y = 0D;
        for (var start = 0; start < visible.Count; start += cols)
        {
            var end = Math.Min(visible.Count, start + cols);
            var rowH = 0D;
            for (var k = start; k < end; k++)
            {
                // Row height comes from the DesiredSize recorded during measure. Arrange does not
                // measure again.
                rowH = Math.Max(rowH, visible[k].DesiredSize.Height);
            }

            for (var k = start; k < end; k++)
            {
                // Each item is offset by its column index. For example, with itemW 188 and Spacing
                // 16 the third column starts at x = 408.
                visible[k].Arrange(new Rect((k - start) * (itemW + Spacing), y, itemW, rowH));
            }

            y += rowH + Spacing;
        }

        return final;
    }
}
