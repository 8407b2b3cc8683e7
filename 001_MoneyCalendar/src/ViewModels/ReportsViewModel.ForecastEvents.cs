/*
 * Turns forecast transactions into timeline entries and publishes a filtered, optionally truncated
 * list of them to the bound ForecastEvents collection. CreateForecastEvent builds one entry from a
 * transaction, its date, the running balance and the report currency. PublishForecastEvents reads
 * the shared _allForecastEvents list, the selected filter and the ForecastShowingAllEvents flag,
 * and rebuilds the visible list and its button label. ToggleAllForecastEvents flips that flag and
 * republishes.
 */
using System;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Converters;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using FluentIcons.Common;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // Builds the forecast event entry shown for one transaction on the timeline.
    private static ForecastEventEntry CreateForecastEvent(
        DataTransaction transaction,
        DateOnly date,
        double balanceAfter,
        string currency)
    {
        DataAccount? source  = DataCenter.Shared.AccountById(transaction.AccountId);
        DataAccount? target  = DataCenter.Shared.AccountById(transaction.AccountToId);
        double amount        = transaction.Type == TransactionType.Transfer ? transaction.Amount : transaction.Amount;
        // Only income keeps a positive sign, so transfers are shown as outflows just like
        // expenses.
        double signed        = transaction.Type == TransactionType.Income ? amount : -amount;
        // With no matching source account, the native amount is treated as already in the report
        // currency.
        var sourceCurrency   = source?.CurrencyCode ?? currency;
        // A null result is shown as Status_Incomplete in the converted-amount column instead of a
        // number.
        double? displayAmount = ConvertCurrency(amount, sourceCurrency, currency, date);

        // IsVirtual is checked first, so a virtual transaction reads as recurring whatever its
        // State is.
        string status        = transaction.IsVirtual                       ? Resources.Status_Recurring :
                               transaction.State == TransactionState.Planned ? Resources.Status_Scheduled :
                               transaction.State == TransactionState.Missed  ? Resources.Status_Overdue   :
                                                                               Resources.Status_Real;
        string accountText   = transaction.Type == TransactionType.Transfer
            ? (source?.Name ?? Resources.Text_Unknown) + " → " + (target?.Name ?? Resources.Text_Unknown)
            : source?.Name ?? Resources.Text_UnknownAccount;
        Icon icon            = transaction.Type switch
        {
            TransactionType.Expense  => Icon.ArrowUp,
            TransactionType.Income   => Icon.ArrowDown,
            _                       => Icon.ArrowBidirectionalUpDown
        };
        SolidColorBrush color = transaction.Type switch
        {
            TransactionType.Expense  => AppColors.Expense,
            TransactionType.Income   => AppColors.Income,
            _                       => AppColors.Transfer
        };

        // The native amount uses the source account's currency, while the converted amount and the
        // balance use the report currency.
        return new ForecastEventEntry(
            transaction,
            date.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
            string.IsNullOrWhiteSpace(transaction.Title) ? Resources.Text_UntitledTransaction : transaction.Title,
            transaction.Type.ToString(),
            accountText,
            CurrencyFormat.FormatSigned(signed, sourceCurrency),
            displayAmount.HasValue ? CurrencyFormat.FormatSigned(transaction.Type == TransactionType.Income ? displayAmount.Value : -displayAmount.Value, currency) : Resources.Status_Incomplete,
            status,
            CurrencyFormat.Format(balanceAfter, currency),
            icon,
            color);
    }

    [RelayCommand]
    private void ToggleAllForecastEvents()
    {
        // The flag must change before republishing, because PublishForecastEvents reads it to
        // decide how many entries to show.
        ForecastShowingAllEvents = !ForecastShowingAllEvents;
        PublishForecastEvents();
    }

    private void PublishForecastEvents()
    {
        // ToList materializes the filtered entries so they can be counted and then enumerated
        // again without re-running the filter.
        var sourceEvents = _allForecastEvents.Where(entry => SelectedForecastEventFilter switch
        {
            ForecastEventFilterKind.Income   => entry.Transaction.Type == TransactionType.Income,
            ForecastEventFilterKind.Expenses => entry.Transaction.Type == TransactionType.Expense,
            ForecastEventFilterKind.Transfers => entry.Transaction.Type == TransactionType.Transfer,
            _                               => true
        }).ToList();
        // Clearing first rebuilds the list from scratch, so entries left over from a previous
        // filter are dropped.
        ForecastEvents.Clear();

        var visibleEvents = ForecastShowingAllEvents
            ? sourceEvents
            : sourceEvents.Take(10);
        foreach (var entry in visibleEvents)
            ForecastEvents.Add(entry);

        // With 25 matching events and the list collapsed, 10 are shown and the button offers all
        // 25. With 8 events, all 8 show and the label is just the count.
        ForecastViewAllText = sourceEvents.Count > 10
            ? ForecastShowingAllEvents
                ? Resources.Button_ShowNearestEvents
                : string.Format(Resources.Button_ViewAllEvents, sourceEvents.Count)
            : string.Format(Resources.Text_EventCount, sourceEvents.Count);
    }
}
