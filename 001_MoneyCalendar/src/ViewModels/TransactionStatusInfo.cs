/*
 * Maps a transaction to the status icon and brush shown beside it; virtual transactions always
 * appear as pending.
 */
using FluentIcons.Common;
using Money_Calendar.Converters;
using Money_Calendar.Models;
using System.Windows.Media;

namespace Money_Calendar.ViewModels
{
  public static class TransactionStatusInfo
  {
    public static (Icon icon, Brush brush) Of(DataTransaction trs)
    {
      if (trs.IsVirtual)
        return (Icon.Clock, AppColors.Secondary);

      // Done, and any state other than Planned or Missed, falls through to the checkmark.
      return trs.State switch
      {
        TransactionState.Planned => (Icon.Clock, AppColors.Secondary),
        TransactionState.Missed => (Icon.ErrorCircle, AppColors.Expense),
        _ => (Icon.Checkmark, AppColors.Income),
      };
    }
  }
}
