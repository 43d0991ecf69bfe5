using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PelbeVan.App.Controls;

/// <summary>
/// Curve logic independent of any one control's layout: the sparkline and the line chart both draw a smoothed line through their own sample points.
/// </summary>
internal static class Curves
{
    /// <summary>
    /// Draws the sample points as a smooth curve from the context's current point onward. Catmull-Rom → cubic Bézier at tension 1/6, with the control handles' heights clamped to the drawn plane's band `minY`/`maxY`. Two points are joined by a straight line.
    /// </summary>
    public static void Smooth(StreamGeometryContext ctx, IList<Point> pts, double minY, double maxY, bool stroked)
    {
        if (pts.Count < 2)
            return;
        // Two points have no neighbours to shape a curve, so they are joined by a straight
        // segment.
        if (pts.Count == 2)
        {
            ctx.LineTo(pts[1], stroked, true);
            return;
        }
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // At the ends the missing neighbour is replaced by the endpoint itself, which flattens
            // the first and last handles.
            var p0 = pts[Math.Max(0, i - 1)];
            var a = pts[i];
            var c = pts[i + 1];
            var p3 = pts[Math.Min(pts.Count - 1, i + 2)];
            // Only Y is clamped. Overshoot between two samples could otherwise rise above the
            // ceiling or dip below the base line.
            var h1 = new Point(a.X + (c.X - p0.X) / 6, Math.Clamp(a.Y + (c.Y - p0.Y) / 6, minY, maxY));
            var h2 = new Point(c.X - (p3.X - a.X) / 6, Math.Clamp(c.Y - (p3.Y - a.Y) / 6, minY, maxY));
            ctx.BezierTo(h1, h2, c, stroked, true);
        }
    }
}
