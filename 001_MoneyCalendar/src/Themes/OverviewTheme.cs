using System.Windows.Media;
using Money_Calendar.Converters;

namespace Money_Calendar.Themes;

/// <summary>
/// Accent brushes of the overview lists by key: "InkRed" is the expense colour and "PaidGreen"
/// the income colour of AppColors, so both follow the active theme.
/// </summary>
public static class OverviewTheme
{
    public static Brush Brush(string key) => key switch
    {
        "InkRed" => AppColors.Expense,
        "PaidGreen" => AppColors.Income,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, null)
    };
}
