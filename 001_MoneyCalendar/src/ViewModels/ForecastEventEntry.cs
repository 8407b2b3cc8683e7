using FluentIcons.Common;

using System.Windows.Media;

using Money_Calendar.Models;

namespace Money_Calendar.ViewModels;

/// <summary>One transaction on the forecast timeline, with the combined balance after it.</summary>
/// <param name="Transaction">The forecast transaction.</param>
/// <param name="DateText">The formatted day the transaction counts on.</param>
/// <param name="Title">The transaction title.</param>
/// <param name="TypeText">The transaction type.</param>
/// <param name="AccountText">The account name, or both account names of a transfer.</param>
/// <param name="SourceAmountText">The formatted signed amount in the account currency.</param>
/// <param name="ReportAmountText">The formatted signed report-currency amount, or the incomplete status.</param>
/// <param name="Status">The localized status.</param>
/// <param name="BalanceText">The formatted combined balance after the transaction.</param>
/// <param name="Icon">The icon of the transaction type.</param>
/// <param name="IconBrush">The brush of the transaction type.</param>
public sealed record ForecastEventEntry(
    DataTransaction Transaction,
    string DateText,
    string Title,
    string TypeText,
    string AccountText,
    string SourceAmountText,
    string ReportAmountText,
    string Status,
    string BalanceText,
    Icon Icon,
    Brush IconBrush);
