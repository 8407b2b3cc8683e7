/*
 * Immutable overview display rows: legend slices with percentage, amount and color, and
 * transaction lines with account, amount, status and accent brush.
 */
namespace Money_Calendar.ViewModels;

public sealed record OverviewLegendEntry(
    string Name,
    string PercentageText,
    string AmountText,
    System.Windows.Media.Brush Color);

public sealed record OverviewTransactionEntry(
    string Title,
    string DateText,
    string AccountName,
    string AmountText,
    string StatusText,
    System.Windows.Media.Brush Accent);
