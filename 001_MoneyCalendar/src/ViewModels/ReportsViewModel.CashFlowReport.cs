/*
 * Builds the cash flow report and the filtered account transaction list. Navigation commands move
 * either the shared year and month on _main or the custom start and end dates, and CashFlowRange
 * turns that state into a date span. RecomputeCashFlow splits the span into intervals and converts
 * amounts into the report currency. It then fills CashFlowIntervals and the summary texts, and
 * builds the chart from those rows. The chart, the interval selection and the summary all read
 * CashFlowIntervals, so RecomputeCashFlow has to fill it before any of them run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Globalization;
using Money_Calendar.Converters;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the visible account transaction rows from _allAccountReportTransactions, filtered
    /// by the selected kind; any kind not listed falls through to the full list.
    /// </summary>
    private void PublishAccountTransactions()
    {
        IEnumerable<AccountReportTransactionRow> list = _allAccountReportTransactions;
        list = SelectedAccountsTransactionFilter switch
        {
            AccountsTransactionFilterKind.Income => list.Where(x => x.Transaction.Type == TransactionType.Income),
            AccountsTransactionFilterKind.Expenses => list.Where(x => x.Transaction.Type == TransactionType.Expense),
            AccountsTransactionFilterKind.Transfers => list.Where(x => x.Transaction.Type == TransactionType.Transfer),
            _ => list,
        };
        // Materialised once so the row loop and the count texts below work on the same filtered
        // list.
        var filtered = list.ToList();
        
        AccountReportTransactions.Clear();
        // Collapsed, only the first five rows are shown; the button text carries the full
        // filtered count, as in the cash flow report.
        foreach (var row in AccountsShowingAllTransactions ? filtered : filtered.Take(5)) AccountReportTransactions.Add(row);
        // There are three outcomes: more than five rows and expanded shows the collapse text, more
        // than five and collapsed shows the view-all text with the count, and five or fewer shows
        // only the count.
        AccountsViewAllText = filtered.Count > 5
            ? AccountsShowingAllTransactions
                ? Resources.Button_ShowFirstTransactions
                : string.Format(Resources.Button_ViewAllTransactions, filtered.Count)
            : string.Format(Resources.Text_TransactionCount, filtered.Count);
    }

    [RelayCommand]
    private void ShowPreviousCashFlowPeriod()
    {
        ShiftCashFlowPeriod(-1);
    }

    [RelayCommand]
    private void ShowNextCashFlowPeriod()
    {
        ShiftCashFlowPeriod(1);
    }

    [RelayCommand]
    private void ShowCurrentCashFlowPeriod()
    {
        // For a custom span the length is kept and the span is moved to end today. For example,
        // 1–10 March gives days = 10, so the span becomes today-9 through today.
        var today = DateTime.Today;
        if (SelectedCashFlowPeriodKind == CashFlowPeriodKind.Custom)
        {
            // The +1 counts both ends. Math.Max keeps at least one day when the end lies before
            // the start.
            var days = Math.Max(1, (CashFlowCustomEnd.Date - CashFlowCustomStart.Date).Days + 1);
            CashFlowCustomEnd = today;
            CashFlowCustomStart = today.AddDays(-(days - 1));
            return;
        }
        // Month, quarter and year periods all come from this month anchor, and CashFlowRange snaps
        // it to the enclosing quarter or year.
        _main.Year = today.Year;
        _main.Month = today.Month;
    }

    [RelayCommand]
    private void ToggleAllCashFlowTransactions()
    {
        // Only the transaction list is republished; the intervals and chart are not recomputed.
        CashFlowShowingAllTransactions = !CashFlowShowingAllTransactions;
        PublishCashFlowTransactions();
    }

    private void ShiftCashFlowPeriod(int direction)
    {
        // Anchoring on the 1st means AddMonths never has to clamp a day such as the 31st.
        var anchor = new DateTime(_main.Year, _main.Month, 1);
        switch (SelectedCashFlowPeriodKind)
        {
            case CashFlowPeriodKind.Month:
                anchor = anchor.AddMonths(direction);
                break;
            case CashFlowPeriodKind.Quarter:
                // A quarter moves three months, so CashFlowRange snaps the new anchor to the next
                // or previous quarter.
                anchor = anchor.AddMonths(3 * direction);
                break;
            case CashFlowPeriodKind.Year:
                anchor = anchor.AddYears(direction);
                break;
            case CashFlowPeriodKind.Custom:
                // A custom span moves by its own length, so consecutive spans touch without
                // overlap. For example, 1–7 March moved forward becomes 8–14 March.
                var days = Math.Max(1, (CashFlowCustomEnd.Date - CashFlowCustomStart.Date).Days + 1);
                CashFlowCustomStart = CashFlowCustomStart.AddDays(days * direction);
                CashFlowCustomEnd = CashFlowCustomEnd.AddDays(days * direction);
                return;
        }
        _main.Year = anchor.Year;
        _main.Month = anchor.Month;
    }

    /// <summary>
    /// Returns inclusive start and end dates. A custom span may come back reversed, and
    /// RecomputeCashFlow swaps it.
    /// </summary>
    private (DateOnly Start, DateOnly End) CashFlowRange()
    {
        var anchor = new DateOnly(_main.Year, _main.Month, 1);
        // For a quarter, month 5 gives ((5-1)/3)*3+1 = 4, so the range is 1 April to 30 June.
        return SelectedCashFlowPeriodKind switch
        {
            CashFlowPeriodKind.Month => (anchor, anchor.AddMonths(1).AddDays(-1)),
            CashFlowPeriodKind.Quarter => (new DateOnly(anchor.Year, ((anchor.Month - 1) / 3) * 3 + 1, 1), new DateOnly(anchor.Year, ((anchor.Month - 1) / 3) * 3 + 1, 1).AddMonths(3).AddDays(-1)),
            CashFlowPeriodKind.Year => (new DateOnly(anchor.Year, 1, 1), new DateOnly(anchor.Year, 12, 31)),
            _ => (DateOnly.FromDateTime(CashFlowCustomStart.Date), DateOnly.FromDateTime(CashFlowCustomEnd.Date)),
        };
    }

    /// <summary>
    /// Auto picks the grouping from the inclusive day count: up to 45 days is daily, up to 180 is
    /// weekly, up to 1096 is monthly, and anything longer is yearly. A 92-day quarter therefore
    /// groups weekly and a 365-day year groups monthly.
    /// </summary>
    private CashFlowGrouping EffectiveCashFlowGrouping(DateOnly start, DateOnly end)
    {
        if (SelectedCashFlowGrouping != CashFlowGrouping.Auto) return SelectedCashFlowGrouping;
        var days = end.DayNumber - start.DayNumber + 1;
        return days <= 45 ? CashFlowGrouping.Daily : days <= 180 ? CashFlowGrouping.Weekly : days <= 1096 ? CashFlowGrouping.Monthly : CashFlowGrouping.Yearly;
    }

    private void RecomputeCashFlow()
    {
        // Without Pro the method returns before clearing anything, so the previous report state
        // stays on screen.
        if (!IsPro) return;
        var (start, end) = CashFlowRange();
        if (end < start) (start, end) = (end, start);
        // An empty report currency falls back to the base currency. If that is also empty, the
        // message branch below is taken.
        var currency = string.IsNullOrWhiteSpace(SelectedReportCurrencyCode) ? DataSettings.Shared.BaseCurrencyCode : SelectedReportCurrencyCode;
        CashFlowPeriodText = start.ToString("d", CultureInfo.CurrentCulture) + " – " + end.ToString("d", CultureInfo.CurrentCulture);
        // A null selection means all accounts, while an empty set means none were chosen.
        CashFlowAccountsText = _main.SelectedAccountIds?.Count == 0 ? Resources.Text_NoAccounts : _main.SelectedAccountIds is null ? Resources.Text_AllAccounts : string.Format(Resources.Text_AccountsCount, _main.SelectedAccountIds.Count);
        CashFlowHasMessage = false;
        CashFlowMessage = "";
        CashFlowIntervals.Clear();
        CashFlowTransactions.Clear();
        // Every recompute starts with the transaction list collapsed.
        CashFlowShowingAllTransactions = false;
        // Both early exits show a message and an empty chart, and leave the intervals cleared.
        if (_main.SelectedAccountIds is { Count: 0 })
        {
            CashFlowHasMessage = true;
            CashFlowMessage = Resources.Text_ReportSelectAccount;
            CashFlowHasData = false;
            CashFlowModel = new PlotModel();
            return;
        }
        if (string.IsNullOrWhiteSpace(currency))
        {
            CashFlowHasMessage = true;
            CashFlowMessage = Resources.Text_ReportSetBaseCurrency;
            CashFlowHasData = false;
            CashFlowModel = new PlotModel();
            return;
        }
        // When OnlyReal is set, virtual transactions and those not in the Done state are left out.
        // The same filter is applied to the comparison window.
        _cashFlowPeriodTransactions = [.. RangeTransactions(start, end).Where(t => !OnlyReal || (!t.IsVirtual && t.State == TransactionState.Done))];
        var grouping = EffectiveCashFlowGrouping(start, end);
        var ranges = BuildCashFlowRanges(start, end, grouping);
        var previousEnd = start.AddDays(-1);
        // The comparison window has the same length and ends the day before start, so it is not
        // the calendar previous period. March 1–31 (31 days) compares with 29 January–28 February
        // in a non-leap year.
        var previousStart = start.AddDays(-(end.DayNumber - start.DayNumber + 1));
        var previousTransactions = CashFlowComparePrevious ? [.. RangeTransactions(previousStart, previousEnd).Where(t => !OnlyReal || (!t.IsVirtual && t.State == TransactionState.Done))] : new List<DataTransaction>();
        // Collects every currency that lacked a rate during any conversion in this recompute,
        // ignoring case.
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<(DateOnly Start, DateOnly End, double Income, double Expenses, double TransfersIn, double TransfersOut, int Count)>();
        foreach (var range in ranges)
        {
            // Each interval takes the period transactions whose TransactionDate falls inside its
            // inclusive bounds.
            var transactions = _cashFlowPeriodTransactions.Where(t => TransactionDate(t) >= range.Start && TransactionDate(t) <= range.End).ToList();
            rows.Add((range.Start, range.End, CashFlowAmount(transactions, TransactionType.Income, currency, missing), CashFlowAmount(transactions, TransactionType.Expense, currency, missing), CashFlowTransfers(transactions, true, currency, missing), CashFlowTransfers(transactions, false, currency, missing), transactions.Count));
        }
        // With comparison off, previousTransactions is empty, so these totals are 0 and are only
        // used in texts that stay blank.
        var previousIncome = CashFlowAmount(previousTransactions, TransactionType.Income, currency, missing);
        var previousExpenses = CashFlowAmount(previousTransactions, TransactionType.Expense, currency, missing);
        var previousNet = previousIncome - previousExpenses;
        var totalIncome = rows.Sum(x => x.Income);
        var totalExpenses = rows.Sum(x => x.Expenses);
        var totalNet = totalIncome - totalExpenses;
        // running holds the cumulative net flow across intervals, in chronological order.
        var running = 0.0;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            running += row.Income - row.Expenses;
            double? change = null;
            if (CashFlowComparePrevious)
            {
                // Each interval is compared with the slice of the previous window at the same day
                // offset and of the same length.
                var offset = row.Start.DayNumber - start.DayNumber;
                var prevStart = previousStart.AddDays(offset);
                var prevEnd = prevStart.AddDays(row.End.DayNumber - row.Start.DayNumber);
                var prev = previousTransactions.Where(t => TransactionDate(t) >= prevStart && TransactionDate(t) <= prevEnd).ToList();
                var prevNet = CashFlowAmount(prev, TransactionType.Income, currency, missing) - CashFlowAmount(prev, TransactionType.Expense, currency, missing);
                change = PercentChange(row.Income - row.Expenses, prevNet);
            }
            // An interval is marked partial when its bounds differ from the natural interval
            // boundaries for the grouping, and marked current when it contains today. Its row
            // colour follows the sign of its net flow.
            CashFlowIntervals.Add(new CashFlowIntervalRow(row.Start, row.End, CashFlowRangeLabel(row.Start, row.End, grouping), CurrencyFormat.Format(row.Income, currency), CurrencyFormat.Format(-row.Expenses, currency), SignedMoney(row.Income - row.Expenses, currency), CurrencyFormat.Format(row.TransfersIn, currency), CurrencyFormat.Format(row.TransfersOut, currency), row.Count.ToString(CultureInfo.CurrentCulture), FormatChange(change), row.Income, row.Expenses, row.Income - row.Expenses, running, row.TransfersIn, row.TransfersOut, row.Count, change, row.Start != StartOfNaturalInterval(row.Start, grouping) || row.End != EndOfNaturalInterval(row.End, grouping), row.Start <= DateOnly.FromDateTime(DateTime.Today) && row.End >= DateOnly.FromDateTime(DateTime.Today), row.Income - row.Expenses >= 0 ? AppColors.Income : AppColors.Expense));
        }
        CashFlowTotalIncomeText = CurrencyFormat.Format(totalIncome, currency);
        CashFlowTotalExpensesText = CurrencyFormat.Format(totalExpenses, currency);
        CashFlowNetText = SignedMoney(totalNet, currency);
        CashFlowNetBrush = totalNet >= 0 ? AppColors.Transfer : AppColors.Expense;
        // This is the net flow averaged over the number of intervals, labelled per day, week,
        // month or year by the grouping below.
        CashFlowAverageText = CurrencyFormat.Format(rows.Count == 0 ? 0 : totalNet / rows.Count, currency);
        CashFlowAverageCaption = grouping switch { CashFlowGrouping.Daily => Resources.Text_PerDay, CashFlowGrouping.Weekly => Resources.Text_PerWeek, CashFlowGrouping.Monthly => Resources.Text_PerMonth, _ => Resources.Text_PerYear };
        // An income of 0 shows "-" instead of dividing by zero.
        CashFlowExpenseRatioText = totalIncome == 0 ? "-" : ((totalExpenses / totalIncome)).ToString("P1", CultureInfo.CurrentCulture);
        CashFlowIncomeChangeText = CashFlowComparePrevious ? string.Format(Resources.Text_VsPrevious, FormatChange(PercentChange(totalIncome, previousIncome))) : "";
        CashFlowExpensesChangeText = CashFlowComparePrevious ? string.Format(Resources.Text_VsPrevious, FormatChange(PercentChange(totalExpenses, previousExpenses))) : "";
        CashFlowNetChangeText = CashFlowComparePrevious ? string.Format(Resources.Text_VsPrevious, FormatChange(PercentChange(totalNet, previousNet))) : "";
        // Ties on net flow go to the earliest interval, and no intervals gives "-".
        var best = CashFlowIntervals.OrderByDescending(x => x.NetFlow).ThenBy(x => x.Start).FirstOrDefault();
        var worst = CashFlowIntervals.OrderBy(x => x.NetFlow).ThenBy(x => x.Start).FirstOrDefault();
        CashFlowBestText = best is null ? "-" : $"{best.PeriodText}  {SignedMoney(best.NetFlow, currency)}";
        CashFlowWorstText = worst is null ? "-" : $"{worst.PeriodText}  {SignedMoney(worst.NetFlow, currency)}";
        // Data presence depends on whether any transaction falls in the period, not on the
        // converted amounts.
        CashFlowHasData = _cashFlowPeriodTransactions.Count > 0;
        if (!CashFlowHasData) CashFlowHasMessage = true;
        if (!CashFlowHasData) CashFlowMessage = Resources.Text_NoCashFlow;
        // Set last, the missing-rate message overrides the no-data message. It lists the
        // currencies in sorted order.
        if (missing.Count > 0) { CashFlowHasMessage = true; CashFlowMessage = string.Format(Resources.Text_IncompleteMissingRates, string.Join(", ", missing.Order())); }
        // The chart reads CashFlowIntervals, so it has to be built after the loop above.
        BuildCashFlowChart(grouping, currency);
        // The selection prefers the latest interval that has operations, otherwise the latest
        // interval, and is null when there are none.
        SelectedCashFlowInterval = CashFlowIntervals.LastOrDefault(x => x.Operations > 0) ?? CashFlowIntervals.LastOrDefault();
    }

    /// <summary>
    /// Weekly steps are seven days from start, not calendar weeks. Monthly and yearly steps snap to
    /// the next month or year start, and the last range is clipped to end. Monthly from 15 March to
    /// 10 May gives 15–31 March, 1–30 April and 1–10 May.
    /// </summary>
    private static List<(DateOnly Start, DateOnly End)> BuildCashFlowRanges(DateOnly start, DateOnly end, CashFlowGrouping grouping)
    {
        var ranges = new List<(DateOnly Start, DateOnly End)>();
        var current = start;
        while (current <= end)
        {
            var next = grouping switch
            {
                CashFlowGrouping.Daily => current.AddDays(1),
                CashFlowGrouping.Weekly => current.AddDays(7),
                CashFlowGrouping.Monthly => new DateOnly(current.Year, current.Month, 1).AddMonths(1),
                _ => new DateOnly(current.Year + 1, 1, 1),
            };
            var last = next.AddDays(-1);
            if (last > end) last = end;
            ranges.Add((current, last));
            current = last.AddDays(1);
        }
        return ranges;
    }

    /// <summary>
    /// Sums one transaction type in the report currency, using the account's currency and the
    /// transaction date. Transactions with an unknown account are skipped. An amount with no rate
    /// is left out of the total and its currency is recorded in missing.
    /// </summary>
    private double CashFlowAmount(IEnumerable<DataTransaction> transactions, TransactionType type, string currency, ISet<string> missing)
    {
        var total = 0.0;
        foreach (var t in transactions.Where(t => t.Type == type))
        {
            var account = DataCenter.Shared.AccountById(t.AccountId);
            if (account is null) continue;
            var converted = ConvertCurrency(t.Amount, account.CurrencyCode, currency, TransactionDate(t));
            if (converted is null) missing.Add(account.CurrencyCode);
            else total += converted.Value;
        }
        return total;
    }

    /// <summary>
    /// Incoming transfers use the destination account and AmountTo, and outgoing ones use the
    /// source account and Amount. With a null selection every transfer counts on both sides.
    /// Otherwise only the side in the selection counts, so transfers between two selected accounts
    /// appear as both in and out.
    /// </summary>
    private double CashFlowTransfers(IEnumerable<DataTransaction> transactions, bool incoming, string currency, ISet<string> missing)
    {
        var selected = _main.SelectedAccountIds;
        var total = 0.0;
        foreach (var t in transactions.Where(t => t.Type == TransactionType.Transfer))
        {
            var accountId = incoming ? t.AccountToId : t.AccountId;
            if (selected != null && !selected.Contains(accountId)) continue;
            var account = DataCenter.Shared.AccountById(accountId);
            if (account is null) continue;
            var converted = ConvertCurrency(incoming ? t.AmountTo : t.Amount, account.CurrencyCode, currency, TransactionDate(t));
            if (converted is null) missing.Add(account.CurrencyCode);
            else total += converted.Value;
        }
        return total;
    }

    private void BuildCashFlowChart(CashFlowGrouping grouping, string currency)
    {
        // Each interval takes slot i: income fills i-.34 to i-.03, expenses fill i+.03 to i+.34,
        // and the net line point sits at i.
        var model = new PlotModel();
        var income = new CaptionBarSeries { Title = Resources.Option_Income, FillColor = ChartTheme.Income, StrokeThickness = 0, DescribeBar = DescribeCashFlowBar };
        var expenses = new CaptionBarSeries { Title = Resources.Option_Expenses, FillColor = ChartTheme.Expense, StrokeThickness = 0, DescribeBar = DescribeCashFlowBar };
        var net = new CaptionLineSeries { Title = CashFlowCumulative ? Resources.Text_CumulativeNetFlow : Resources.Title_NetCashFlow, Color = ChartTheme.Transfer, StrokeThickness = 2.4, MarkerType = MarkerType.Circle, MarkerSize = 3.5, DescribePoint = DescribeCashFlowPoint };
        for (var i = 0; i < CashFlowIntervals.Count; i++)
        {
            var row = CashFlowIntervals[i];
            income.Items.Add(new RectangleBarItem(i - .34, 0, i - .03, row.Income));
            expenses.Items.Add(new RectangleBarItem(i + .03, 0, i + .34, row.Expenses));
            // The line shows either the running total or each interval's own net flow, as chosen
            // by CashFlowCumulative.
            net.Points.Add(new DataPoint(i, CashFlowCumulative ? row.CumulativeNetFlow : row.NetFlow));
        }
        var labels = CashFlowIntervals.Select(x => x.PeriodText).ToArray();
        model.Series.Add(income);
        model.Series.Add(expenses);
        model.Series.Add(net);
        // Bottom labels appear only at whole slot positions inside the label array. Other tick
        // values stay blank.
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = -.5, Maximum = Math.Max(.5, labels.Length - .5), MajorStep = 1, LabelFormatter = value => Math.Abs(value - Math.Round(value)) < .001 && (int)Math.Round(value) >= 0 && (int)Math.Round(value) < labels.Length ? labels[(int)Math.Round(value)] : "" });
        // The extra gridline marks zero so negative net values stand out.
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = currency, ExtraGridlines = [0], ExtraGridlineColor = OxyColors.Gray, ExtraGridlineStyle = LineStyle.Solid });
        model.IsLegendVisible = true;
        model.Legends.Add(new Legend { LegendPosition = LegendPosition.BottomCenter, LegendPlacement = LegendPlacement.Outside, LegendOrientation = LegendOrientation.Horizontal });
        CashFlowModel = model;

        // A bar's centre ((X0 + X1) / 2) lies left of its slot for income and right of it for
        // expenses, which gives the series title, and Y1 is its top value.
        string DescribeCashFlowBar(RectangleBarItem item)
        {
            var x = (item.X0 + item.X1) / 2d;
            return DescribeCashFlowValue(x < Math.Round(x) ? Resources.Option_Income : Resources.Option_Expenses, x, item.Y1);
        }

        string DescribeCashFlowPoint(DataPoint point) => DescribeCashFlowValue(CashFlowCumulative ? Resources.Text_CumulativeNetFlow : Resources.Title_NetCashFlow, point.X, point.Y);

        string DescribeCashFlowValue(string title, double x, double y)
        {
            // Rounding the x value maps a bar or point back to its interval. Out-of-range values
            // return the value line without a period label.
            var index = (int)Math.Round(x);
            var value = $"{title}: {CurrencyFormat.Format(y, currency)}";
            if (index < 0 || index >= CashFlowIntervals.Count) return value;
            var interval = CashFlowIntervals[index];
            return $"{CashFlowTrackerLabel(interval.Start, interval.End, grouping)}{Environment.NewLine}{value}";
        }
    }

    private void PublishCashFlowSelection()
    {
        // With no selection, the previous selection texts are left unchanged.
        if (SelectedCashFlowInterval is not { } row) return;
        CashFlowSelectedTitle = string.Format(Resources.Text_PeriodSummary, row.PeriodText);
        CashFlowSelectedIncomeText = row.IncomeText;
        CashFlowSelectedExpensesText = row.ExpensesText;
        CashFlowSelectedNetText = row.NetFlowText;
        // This overwrites the whole-period expense ratio set by RecomputeCashFlow with the ratio
        // for the selected interval.
        CashFlowExpenseRatioText = row.Income == 0 ? "-" : (row.Expenses / row.Income).ToString("P1", CultureInfo.CurrentCulture);
        CashFlowSelectedTransfersText = string.Format(Resources.Text_TransfersInOut, row.TransfersInText, row.TransfersOutText);
        CashFlowSelectedOperationsText = row.OperationsText;
        // Changing the selection collapses the transaction list before it is republished.
        CashFlowShowingAllTransactions = false;
        PublishCashFlowTransactions();
    }
}
