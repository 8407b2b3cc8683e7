using FluentIcons.Common;

using System.Windows.Media;

using Money_Calendar.Models;
using Money_Calendar.Properties;

namespace Money_Calendar.ViewModels;

/// <summary>Wraps an expense transaction for searchable time-travel lists.</summary>
/// <param name="Transaction">The wrapped transaction.</param>
/// <param name="DateText">The formatted transaction date.</param>
/// <param name="Title">The transaction title.</param>
/// <param name="CategoryText">The comma-separated expense category title.</param>
/// <param name="SourceAmountText">The formatted source-currency amount.</param>
/// <param name="SourceCurrency">The visible source-currency code.</param>
/// <param name="ReportAmountText">The formatted report-currency amount.</param>
public sealed record ExpenseTransactionEntry(
    DataTransaction Transaction,
    string DateText,
    string Title,
    string CategoryText,
    string SourceAmountText,
    string SourceCurrency,
    string ReportAmountText)
{
    /// <summary>Gets the icon that identifies the committed or virtual transaction.</summary>
    public Icon StatusIcon => TransactionStatusInfo.Of(this.Transaction).icon;

    /// <summary>Gets the brush that identifies the committed or virtual transaction.</summary>
    public Brush StatusBrush => TransactionStatusInfo.Of(this.Transaction).brush;

    /// <summary>Gets the row status tool-tip.</summary>
    public string StatusToolTip => this.Transaction.IsVirtual
        ? Resources.ToolTip_ScheduledTransaction
        : this.Transaction.State == TransactionState.Done
            ? Resources.ToolTip_CompletedTransaction
            : Resources.ToolTip_PlannedTransaction;
}
