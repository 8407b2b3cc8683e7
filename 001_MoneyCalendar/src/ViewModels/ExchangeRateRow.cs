using Money_Calendar.Models;

namespace Money_Calendar.ViewModels;

/// <summary>
/// A stored rate of the selected currency, as the rates list shows it.
/// </summary>
public sealed class ExchangeRateRow(DataExchangeRate item)
{
    public DataExchangeRate Item { get; } = item;
    public string Date => Item.RateDate;
    public string RateText => Item.Rate.ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
    public string ReverseRateText => Item.Rate > 0 ? (1 / Item.Rate).ToString("0.######", System.Globalization.CultureInfo.CurrentCulture) : "";
}
