using System.Windows.Media;

namespace Money_Calendar.ViewModels;

/// <summary>Represents a visible account's forecast summary.</summary>
/// <param name="AccountId">The account identifier.</param>
/// <param name="Account">The account name.</param>
/// <param name="CurrentText">The formatted current balance.</param>
/// <param name="ProjectedText">The formatted latest projected balance.</param>
/// <param name="LowestText">The formatted lowest projected balance.</param>
/// <param name="LowestDateText">The formatted lowest balance date.</param>
/// <param name="Status">The localized account status.</param>
/// <param name="StatusBrush">The status foreground brush.</param>
public sealed record ForecastAccountEntry(
    long AccountId,
    string Account,
    string CurrentText,
    string ProjectedText,
    string LowestText,
    string LowestDateText,
    string Status,
    Brush StatusBrush);
