/*
 * Pairs a display label with a day count; Default is thirty days with the matching resource label.
 */
using Money_Calendar.Properties;

namespace Money_Calendar.ViewModels;

public sealed record OverviewPeriodOption(string Label, int Days)
{
    public static OverviewPeriodOption Default { get; } = new(Resources.Option_Days30, 30);
}
