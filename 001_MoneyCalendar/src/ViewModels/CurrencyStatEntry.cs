/*
 * Totals for one currency as preformatted text, with a positive-net flag.
 */
namespace Money_Calendar.ViewModels;

public sealed record CurrencyStatEntry(
    string Currency,
    string IncomeText,
    string ExpenseText,
    string NetText,
    bool NetIsPositive,
    string TransferText);
