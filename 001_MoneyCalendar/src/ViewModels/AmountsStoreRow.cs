/*
 * Holds one day's display row: the formatted date, its texts, and a change sign that picks the
 * row's colour brush and dims rows with no change.
 */
using System.Globalization;
using System.Windows.Media;
using Money_Calendar.Converters;

namespace Money_Calendar.ViewModels;

public sealed class AmountsStoreRow
{
    public required DateOnly Day { get; init; }

    public required string ValueText { get; init; }

    public bool IsToday { get; init; }

    public bool IsStored { get; init; }

    public string DateText => Day.ToString("yyyy-MM-dd  ddd", CultureInfo.CurrentCulture);

    public required string ChangeText { get; init; }

    public required string SecondaryText { get; init; }

    public required int ChangeSign { get; init; }

    /// <summary>
    /// A positive sign uses the income colour, a negative sign the expense colour, and zero the
    /// secondary colour.
    /// </summary>
    public Brush ChangeBrush => ChangeSign switch
    {
        > 0 => AppColors.Income,
        < 0 => AppColors.Expense,
        _ => AppColors.Secondary,
    };

    /// <summary>
    /// Rows with zero change are drawn at 0.55 opacity.
    /// </summary>
    public double RowOpacity => ChangeSign == 0 ? 0.55 : 1d;
}
