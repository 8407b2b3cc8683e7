/*
 * Presents one DataTransaction as a read-only list row. Every property is computed each time it is
 * read, and account and category names are resolved through DataCenter.Shared. When a lookup
 * returns null, the row shows resource text or an empty string instead. No change notifications
 * are raised, so the row shows later edits only when the view reads it again.
 */
using FluentIcons.Common;
using Money_Calendar.Converters;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using System.Globalization;
using System.Windows.Media;

namespace Money_Calendar.ViewModels
{
  public sealed class TransactionRowViewModel
  {
    public DataTransaction Transaction { get; }
    public TransactionRowViewModel(DataTransaction transaction) => Transaction = transaction;

    public bool IsVirtual => Transaction.IsVirtual;
    public bool IsTransfer => Transaction.Type == TransactionType.Transfer;
    public bool IsCompleted => Transaction.State == TransactionState.Done;

    public string Title => Transaction.Title;
    public string Payee => Transaction.Payee;
    public bool HasPayee => !string.IsNullOrWhiteSpace(Transaction.Payee);
    public string Comments => Transaction.Comments;

    /// <summary>
    /// Set by whoever builds the rows; the row itself never decides when a date heading appears.
    /// </summary>
    public bool ShowDateHeader { get; init; }
    public string DateLabel
    {
      get
      {
        // DateTimeUnix holds seconds since the epoch and is shown as the local calendar date,
        // using the current culture's long date pattern.
        var dt = DateTimeOffset.FromUnixTimeSeconds(Transaction.DateTimeUnix).ToLocalTime();
        return dt.DateTime.ToString("D", CultureInfo.CurrentCulture);
      }
    }

    public string AccountName => DataCenter.Shared.AccountById(Transaction.AccountId)?.Name
                                       ?? Resources.Text_UnknownAccount;
    public string AccountToName => DataCenter.Shared.AccountById(Transaction.AccountToId)?.Name
                                       ?? Resources.Text_UnknownAccount;

    public Icon StatusIcon => TransactionStatusInfo.Of(Transaction).icon;
    public Brush StatusBrush => TransactionStatusInfo.Of(Transaction).brush;

    public string CategoryLabel
    {
      get
      {
        // One item shows its category name. Several items show Text_MixedItems filled with the
        // count, so three items give that text with 3. No items show nothing.
        if (Transaction.Items.Count == 1)
          return DataCenter.Shared.CategoryById(Transaction.Items[0].CategoryId)?.Name ?? "";
        if (Transaction.Items.Count > 1)
          return string.Format(Resources.Text_MixedItems, Transaction.Items.Count);
        return "";
      }
    }

    public Brush AmountBrush => Transaction.Type switch
    {
      TransactionType.Income => AppColors.Income,
      TransactionType.Transfer => AppColors.Transfer,
      _ => AppColors.Expense
    };

    public string AmountText
    {
      get
      {
        var acc = DataCenter.Shared.AccountById(Transaction.AccountId);
        // Without a known account, the amount is formatted with an empty currency code.
        return acc != null ? CurrencyFormat.Format(Total, acc.CurrencyCode)
                           : CurrencyFormat.Format(Total, "");
      }
    }

    /// <summary>
    /// When line items are present they replace the header Amount: items of 10 and 5.5 give 15.5.
    /// </summary>
    public double Total => Transaction.Items.Count > 0
                           ? Transaction.Items.Sum(i => i.Amount)
                           : Transaction.Amount;
  }
}
