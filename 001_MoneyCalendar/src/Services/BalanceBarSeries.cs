using System;
using System.Linq;
using OxyPlot;
using OxyPlot.Series;
using RectangleBarItem = OxyPlot.Series.RectangleBarItem;

namespace Money_Calendar.Services;

/// <summary>
/// A bar series whose tooltip/tracker carries a caller-built description.
///
/// This subclass re-uses the stock <see cref="RectangleBarSeries.GetNearestPoint"/>
/// hit-test but swaps in a caller-built description when one is supplied.
/// </summary>
public sealed class BalanceBarSeries : RectangleBarSeries
{
    public Func<RectangleBarItem, string>? DescribeBar { get; set; }

    public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        var hit = base.GetNearestPoint(point, interpolate);
        // Without a describer, the stock hit and its text are returned unchanged.
        if (hit is null || DescribeBar is null) return hit;

        // The hit may carry the item directly, or leave it null; in that case the
        // item is looked up by position.
        var item = hit.Item as RectangleBarItem ?? ItemAt(hit.DataPoint.X);
        // When no bar spans the hit position, the stock text is kept.
        if (item is not null) hit.Text = DescribeBar(item);
        return hit;
    }

    /// <summary>
    /// Bars may be stored with X0 greater than X1, so the span is normalised with Min and Max. Both
    /// edges are inclusive, so where two bars touch, the first one in Items wins.
    /// </summary>
    private RectangleBarItem? ItemAt(double x) =>
        Items.FirstOrDefault(i => x >= Math.Min(i.X0, i.X1) && x <= Math.Max(i.X0, i.X1));
}
