/*
 * Four OxyPlot series subclasses share one pattern: run the base hit test, then, only when a hit
 * exists and the describer delegate is set, overwrite the hit's tracker text with the delegate's
 * result. Otherwise the base hit, including null, passes through unchanged.
 */
using OxyPlot;
using OxyPlot.Series;

namespace Money_Calendar.Services;

// Series that override GetNearestPoint so the hovered point can supply its own
// tracker text through a caller-provided describer.

public sealed class CaptionBarSeries : RectangleBarSeries
{
    /// <summary>
    /// Left null, the bar keeps the tracker text that RectangleBarSeries produces itself.
    /// </summary>
    public Func<RectangleBarItem, string>? DescribeBar { get; set; }

    public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        var hit = base.GetNearestPoint(point, interpolate);
        if (hit is not null && DescribeBar is not null)
        {
            // Prefer the bar reported by the hit; otherwise fall back to
            // matching the hit's data x against each bar's own band.
            var barItem = hit.Item as RectangleBarItem ?? ItemAt(hit.DataPoint.X);
            if (barItem is not null)
                hit.Text = DescribeBar(barItem);
        }
        return hit;
    }

    /// <summary>
    /// Min and Max let a bar match even when X1 is less than X0. Bands that overlap or share an
    /// edge resolve to the first bar in Items order. An x outside every band returns null and
    /// leaves the text untouched.
    /// </summary>
    private RectangleBarItem? ItemAt(double x) => Items.FirstOrDefault(i =>
        x >= Math.Min(i.X0, i.X1) && x <= Math.Max(i.X0, i.X1));
}

public sealed class CaptionLineSeries : LineSeries
{
    public Func<DataPoint, string>? DescribePoint { get; set; }

    public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        var hit = base.GetNearestPoint(point, interpolate);
        // The describer receives the hit's DataPoint, which may be an interpolated position rather
        // than a stored point when interpolate is true.
        if (hit is not null && DescribePoint is not null)
            hit.Text = DescribePoint(hit.DataPoint);
        return hit;
    }
}

public sealed class CaptionScatterSeries : ScatterSeries
{
    public Func<DataPoint, string>? DescribePoint { get; set; }

    public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        var hit = base.GetNearestPoint(point, interpolate);
        if (hit is not null && DescribePoint is not null)
            hit.Text = DescribePoint(hit.DataPoint);
        return hit;
    }
}

public sealed class CaptionPieSeries : PieSeries
{
    public Func<PieSlice, string>? DescribeSlice { get; set; }

    public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        var hit = base.GetNearestPoint(point, interpolate);
        // Only a hit whose Item is a PieSlice is relabelled; any other item keeps the base text.
        if (hit is not null && hit.Item is PieSlice slice && DescribeSlice is not null)
            hit.Text = DescribeSlice(slice);
        return hit;
    }
}
