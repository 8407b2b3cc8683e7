using OxyPlot.Axes;

namespace Money_Calendar.Services;

/// <summary>
/// A linear axis that labels, ticks and grids only the given values instead of a regular step.
/// </summary>
public sealed class SparseTickAxis : LinearAxis
{
    public IList<double> TickValues { get; set; } = [];

    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        majorLabelValues = TickValues;
        majorTickValues = TickValues;
        minorTickValues = [];
    }
}
