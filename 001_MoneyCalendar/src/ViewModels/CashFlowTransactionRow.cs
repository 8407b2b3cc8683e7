/*
 * Immutable display row that keeps the source DataTransaction beside preformatted text columns and
 * an accent brush for binding.
 */
using Money_Calendar.Models;

namespace Money_Calendar.ViewModels;

public sealed record CashFlowTransactionRow(
    DataTransaction Transaction,
    string DateText,
    string Title,
    string Category,
    string Account,
    string Type,
    string SourceAmount,
    string ReportAmount,
    System.Windows.Media.Brush Accent);
