/*
 * Supplies OxyPlot colors taken from the running WPF application's resources and theme state, and
 * recolors a PlotModel's frame, axes and legends with them. Text and Grid are looked up again on
 * every read, so they follow a theme switch. A model that is already built keeps its old colors
 * until Apply runs on it again. Palette picks one of two ten-color sets through
 * ThemeManager.IsDark and builds a new array on each read.
 */
using Money_Calendar.Converters;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using System.Windows;
using MediaColor = System.Windows.Media.Color;

namespace Money_Calendar.Services;

// Maps the app's theme resources onto OxyPlot colors so charts follow the
// active theme. `Apply` recolors a model's surface, axes and legends.
public static class ChartTheme
{
    // Neutral text/gridline colors taken from the theme's chart resources,
    // with fallbacks when a resource is missing.
    public static OxyColor Text =>
        FromResource("ChartTextColor", OxyColor.FromRgb(75, 85, 97));

    public static OxyColor Grid =>
        FromResource("ChartGridColor", OxyColor.FromRgb(225, 229, 234));

    // Transaction-kind colors come from the same AppColors the rest of the app uses.
    public static OxyColor Income => ToOxy(AppColors.Income.Color);
    public static OxyColor Expense => ToOxy(AppColors.Expense.Color);
    public static OxyColor Transfer => ToOxy(AppColors.Transfer.Color);

    /// <summary>
    /// Each branch has ten colors, and every get allocates a fresh array, so a caller that changes
    /// its copy affects no other chart.
    /// </summary>
    public static OxyColor[] Palette
    {
        get
        {
            if (!ThemeManager.IsDark)
            {
                return
                [
                    OxyColor.FromRgb(0x00, 0x7A, 0xFF),
                    OxyColor.FromRgb(0x34, 0xC7, 0x59),
                    OxyColor.FromRgb(0xFF, 0x95, 0x00),
                    OxyColor.FromRgb(0xAF, 0x52, 0xDE),
                    OxyColor.FromRgb(0xFF, 0x2D, 0x55),
                    OxyColor.FromRgb(0x30, 0xB0, 0xC7),
                    OxyColor.FromRgb(0xFF, 0xCC, 0x00),
                    OxyColor.FromRgb(0x58, 0x56, 0xD6),
                    OxyColor.FromRgb(0x00, 0xC7, 0xBE),
                    OxyColor.FromRgb(0x32, 0xAD, 0xE6),
                ];
            }
            return
            [
                OxyColor.FromRgb(0x4C, 0x9A, 0xFF),
                OxyColor.FromRgb(0x51, 0xCF, 0x77),
                OxyColor.FromRgb(0xFF, 0xA9, 0x3D),
                OxyColor.FromRgb(0xC0, 0x8D, 0xFF),
                OxyColor.FromRgb(0xFF, 0x5F, 0x85),
                OxyColor.FromRgb(0x4D, 0xC7, 0xDD),
                OxyColor.FromRgb(0xFF, 0xD8, 0x3D),
                OxyColor.FromRgb(0x7B, 0x78, 0xE8),
                OxyColor.FromRgb(0x2E, 0xD8, 0xD0),
                OxyColor.FromRgb(0x5C, 0xC2, 0xF0),
            ];
        }
    }

    /// <summary>
    /// Only axes and legends already in the model when this runs are recolored; any added
    /// afterwards keep OxyPlot defaults. Series colors are not touched here.
    /// </summary>
    public static void Apply(PlotModel model)
    {
        // A transparent background lets the hosting control's themed background show through the
        // chart.
        model.Background = OxyColors.Transparent;
        model.PlotAreaBorderColor = Grid;
        model.TextColor = Text;
        model.TitleColor = Text;
        model.SubtitleColor = Text;

        foreach (var axis in model.Axes)
        {
            axis.TextColor = Text;
            axis.TitleColor = Text;
            axis.AxislineColor = Grid;
            axis.TicklineColor = Grid;
            axis.MajorGridlineColor = Grid;
            axis.MinorGridlineColor = Grid;
        }

        // Legend border and fill are cleared so the legend blends into the transparent plot
        // surface.
        foreach (var legend in model.Legends)
        {
            legend.TextColor = Text;
            legend.LegendTitleColor = Text;
            legend.LegendBorder = OxyColors.Transparent;
            legend.LegendBackground = OxyColors.Transparent;
        }
    }

    /// <summary>
    /// Only a System.Windows.Media.Color stored under the key counts. A brush under that key, a
    /// missing key, or no current Application all give the fallback.
    /// </summary>
    private static OxyColor FromResource(string key, OxyColor fallback)
    {
        if (System.Windows.Application.Current?.TryFindResource(key) is MediaColor c)
            return ToOxy(c);
        return fallback;
    }

    /// <summary>
    /// Alpha is carried over as well, so translucent theme colors stay translucent in the chart.
    /// </summary>
    private static OxyColor ToOxy(MediaColor c) =>
        OxyColor.FromArgb(c.A, c.R, c.G, c.B);
}
