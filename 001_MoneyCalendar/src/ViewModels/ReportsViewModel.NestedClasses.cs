/*
 * Nested helpers for ReportsViewModel that hold per-query state for the overview overdue and
 * upcoming lists, expense category matching and the balance forecast chart. The caller fills each
 * helper's public fields first, and its methods then test or convert one transaction, expense
 * line, account or chart point at a time using those fields. A transaction counts as selected when
 * its source account is selected, or, for a transfer, when its destination account is.
 * OverviewQueryState treats a null selection as matching every transaction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Converters;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels;

/// <summary>
/// Provides report calculations and view state for the reports workspace.
/// </summary>
public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Selection and day boundaries shared by the overview overdue and upcoming lists.
    /// </summary>
    private sealed class OverviewQueryState
    {
        /// <summary>
        /// Null means no account filter, so MatchesSelection returns true for every transaction.
        /// </summary>
        public IReadOnlySet<long> selectedIds;
        /// <summary>
        /// Unix timestamp of the start of today: missed transactions strictly before it are
        /// overdue, and planned ones at or after it are upcoming.
        /// </summary>
        public long todayStart;
        public string baseCurrency;
        public DateOnly today;

        internal bool MatchesSelection(DataTransaction t)
        {
            return selectedIds == null ||
                   selectedIds.Contains(t.AccountId) ||
                   (t.Type == TransactionType.Transfer && selectedIds.Contains(t.AccountToId));
        }

        internal bool IsMissedBeforeToday(DataTransaction t)
        {
            return t.State == TransactionState.Missed && t.DateTimeUnix < todayStart && MatchesSelection(t);
        }

        /// <summary>
        /// Days overdue is today's DayNumber minus the transaction date's DayNumber; a missed
        /// transaction dated three days before today shows 3.
        /// </summary>
        internal OverviewTransactionEntry CreateOverdueEntry(DataTransaction t)
        {
            return CreateOverviewEntry(t,
                baseCurrency,
                string.Format(Resources.Text_DaysOverdue, today.DayNumber - TransactionDate(t).DayNumber),
                AppColors.Expense);
        }

        internal bool IsPlannedFromToday(DataTransaction t)
        {
            return t.State == TransactionState.Planned && t.DateTimeUnix >= todayStart && MatchesSelection(t);
        }

        internal OverviewTransactionEntry CreateUpcomingIncomeEntry(DataTransaction t)
        {
            return CreateOverviewEntry(t, baseCurrency, UpcomingStatus(t, today), AppColors.Income);
        }

        internal OverviewTransactionEntry CreateUpcomingExpenseEntry(DataTransaction t)
        {
            return CreateOverviewEntry(t, baseCurrency, UpcomingStatus(t, today), AppColors.Expense);
        }
    }

    /// <summary>
    /// Matches expense lines against a category row.
    /// </summary>
    private sealed class ExpenseCategoryMatcher
    {
        public ExpenseCategoryRow row;

        internal bool MatchesCategory(ExpenseLine line)
        {
            // A top-level category row collects every line whose parent category id, as resolved
            // by ParentId, equals the row's id.
            if (!row.IsSubcategory)
            {
                return ParentId(line) == row.CategoryId;
            }

            // A subcategory row with a non-zero id either matches its exact category or, as a
            // no-subcategory row, matches lines booked directly on the parent.
            if (row.CategoryId != 0L || row.ParentCategoryId != 0L)
            {
                if (!row.IsNoSubcategory)
                {
                    return line.Category?.Id == row.CategoryId;
                }

                // Category ParentId of 0 means the line's category is itself top-level, so only
                // lines without a subcategory under this parent match.
                return ParentId(line) == row.ParentCategoryId && line.Category?.ParentId == 0L;
            }

            // Both ids zero: the row gathers lines with no category at all.
            return line.Category == null;
        }
    }

    /// <summary>
    /// State and tooltip helpers for the balance forecast chart.
    /// </summary>
    private sealed class ForecastChartState
    {
        /// <summary>
        /// Gives access to the main selection and the ForecastIncludeOverdue option.
        /// </summary>
        public ReportsViewModel owner;
        public long todayEnd;
        public HashSet<long> selectedIds;
        public DateOnly today;
        public DateOnly end;
        public Dictionary<long, double> balances;
        public string currency;
        public CaptionLineSeries line;
        public CaptionScatterSeries incomeMarkers;
        public CaptionScatterSeries expenseMarkers;
        public CaptionScatterSeries transferMarkers;
        public Dictionary<long, (double Balance, DateOnly Day)> accountLowest;
        public Func<DataTransaction, bool> transactionFilter;
        public Func<DataAccount, bool> accountFilter;
        public Func<DataAccount, double> accountValue;

        internal bool IsSelectedAccount(DataAccount a)
        {
            // Reads the owner's live selection rather than the selectedIds field.
            return owner._main.SelectedAccountIds.Contains(a.Id);
        }

        internal bool IsCompletedUpToToday(DataTransaction t)
        {
            // Inclusive of todayEnd, so done transactions dated today count toward the starting
            // balance.
            return t.State == TransactionState.Done && t.DateTimeUnix <= todayEnd;
        }

        internal bool IsInForecast(DataTransaction t)
        {
            var date = TransactionDate(t);
            if (!(selectedIds.Contains(t.AccountId) ||
                  (t.Type == TransactionType.Transfer && selectedIds.Contains(t.AccountToId))))
            {
                return false;
            }

            // Past missed transactions skip the range check, and the option alone decides whether
            // they are included.
            if (t.State == TransactionState.Missed && date < today)
            {
                return owner.ForecastIncludeOverdue;
            }

            if (date < today || date > end)
            {
                return false;
            }

            // Inside the range from today to end, planned and missed transactions are kept, but a
            // done one only when dated after today; a done transaction dated today returns false.
            return t.State != TransactionState.Done || date > today;
        }

        internal bool IsSelectedTransaction(DataTransaction t)
        {
            return selectedIds.Contains(t.AccountId) ||
                   (t.Type == TransactionType.Transfer && selectedIds.Contains(t.AccountToId));
        }

        internal (DataTransaction Tx, DateOnly Day) PairWithEffectiveDate(DataTransaction t)
        {
            // Past missed transactions are moved to today, so they fall at the start of the
            // forecast instead of before it.
            return (t, t.State == TransactionState.Missed && TransactionDate(t) < today ? today : TransactionDate(t));
        }

        internal (double Balance, DateOnly Day) BalanceOnToday(DataAccount a)
        {
            // The account must have an entry in balances, or the dictionary indexer throws.
            return (balances[a.Id], today);
        }

        internal string FormatPointTooltip(string title, DataPoint point)
        {
            // X holds days, so it is turned back into a date; the tooltip shows the long date,
            // then the title and the amount in the chart currency.
            return $"{DateTimeAxis.ToDateTime(point.X, TimeSpan.FromDays(1)):D}{Environment.NewLine}{title}: {CurrencyFormat.Format(point.Y, currency)}";
        }

        internal string LineTooltip(DataPoint point)
        {
            return FormatPointTooltip(line.Title, point);
        }

        internal string IncomeMarkerTooltip(DataPoint point)
        {
            return FormatPointTooltip(incomeMarkers.Title, point);
        }

        internal string ExpenseMarkerTooltip(DataPoint point)
        {
            return FormatPointTooltip(expenseMarkers.Title, point);
        }

        internal string TransferMarkerTooltip(DataPoint point)
        {
            return FormatPointTooltip(transferMarkers.Title, point);
        }

        internal bool HasNonNegativeLowest(DataAccount a)
        {
            // Requires an entry in accountLowest for the account; a balance of exactly zero counts
            // as non-negative.
            return accountLowest[a.Id].Balance >= 0d;
        }

        internal double LowestBalance(DataAccount a)
        {
            return accountLowest[a.Id].Balance;
        }
    }
}
