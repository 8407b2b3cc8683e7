/*
 * Immutable records carry an account report's display values as mostly preformatted text: one
 * summary row per account and one row per transaction.
 */
using Money_Calendar.Models;

namespace Money_Calendar.ViewModels;

/// <summary>
/// ClosingValue and IsNegative keep raw data beside the text columns.
/// </summary>
public sealed record AccountReportRow(
    long AccountId,
    string Account,
    string Currency,
    string OpeningText,
    string IncomeText,
    string ExpensesText,
    string TransfersInText,
    string TransfersOutText,
    string ClosingText,
    string ChangeText,
    double ClosingValue,
    bool IsNegative
);

/// <summary>
/// Keeps the source DataTransaction alongside its display strings.
/// </summary>
public sealed record AccountReportTransactionRow(
    DataTransaction Transaction,
    string DateText,
    string Title,
    string CategoryText,
    string TypeText,
    string AmountText,
    string BalanceText
);
