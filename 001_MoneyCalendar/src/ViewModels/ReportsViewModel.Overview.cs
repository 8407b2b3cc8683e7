/*
 * Builds the data behind the reports screen. It gathers the transactions for a month or for a date
 * range, optionally adding virtual recurring entries, and keeps only the selected accounts. It
 * converts amounts to the base currency and fills the overview's texts, tones, legend, donut and
 * income/expense/balance chart. Changes on the main view model trigger a rebuild. RecomputeAll
 * always runs the overview and runs the other reports only for Pro. RecomputeCurrent runs just the
 * selected report. Both pass their work to GenerateReport as a delegate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Every chart is rebuilt as a new PlotModel that reads ChartTheme and Palette colours at build
    /// time, so a theme switch needs a full recompute.
    /// </summary>
    public void RefreshTheme() => RecomputeAll();

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A year or month change alters the month title as well as every report, so the title is
        // notified before the rebuild.
        if (e.PropertyName is nameof(MainViewModel.Year) or nameof(MainViewModel.Month))
        {
            OnPropertyChanged(nameof(MonthTitle));
            RecomputeAll();
        }
        else if (e.PropertyName is nameof(MainViewModel.TransactionsVersion)
            or nameof(MainViewModel.SelectedAccountIds))
        {
            // Reloading the reference data replaces DataCenter's currency list. The picker drops its
            // choice with the old list, so the code is put back without regenerating.
            var code = SelectedReportCurrencyCode;
            // The list notification has to come first so the picker already holds the new list
            // when the saved code is assigned back.
            OnPropertyChanged(nameof(ReportCurrencies));
            _settingReportCurrency = true;
            SelectedReportCurrencyCode = code;
            _settingReportCurrency = false;
            RecomputeAll();
        }
        else if (e.PropertyName == nameof(MainViewModel.IsPro))
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(IsSelectedReportLocked));
            // Pro data is cleared before the rebuild because RecomputeAllCore stops after the
            // overview for non-Pro users and would leave the old Pro charts in place.
            if (!IsPro) ClearProReportData();
            RecomputeAll();
        }
    }

    private void RecomputeAll()
    {
        // The core method is handed over as a delegate, so GenerateReport decides how and when the
        // recompute actually runs.
        GenerateReport(RecomputeAllCore);
    }

    private void RecomputeAllCore()
    {
        RecomputeOverview();
        // Without Pro only the overview is refreshed; the five calls below fill the Pro reports.
        if (!IsPro) return;
        RecomputeExpensesByCategory();
        RecomputeCategoryBreakdown();
        RecomputeCashFlow();
        RecomputeForecast();
        RecomputeAccountsReport();
    }

    private void RecomputeCurrent()
    {
        GenerateReport(RecomputeCurrentCore);
    }

    private void RecomputeCurrentCore()
    {
        // A locked report is left as it is and nothing is computed for it.
        if (IsSelectedReportLocked) return;
        switch (SelectedReport)
        {
            case ReportType.Overview: RecomputeOverview(); break;
            // Both category reports share one recompute method.
            case ReportType.ExpensesByCategory:
            case ReportType.IncomeByCategory: RecomputeExpensesByCategory(); break;
            case ReportType.CashFlow: RecomputeCashFlow(); break;
            case ReportType.Forecast: RecomputeForecast(); break;
            case ReportType.Accounts: RecomputeAccountsReport(); break;
        }
    }

    private List<DataTransaction> MonthTransactions(int year, int month)
    {
        // The range runs from the start of the first day to the end of the last day, so the whole
        // calendar month is covered.
        int total = CalendarHelper.GetTotalDaysInMonth(year, month);
        var from = CalendarHelper.UnixTimeDayStart(year, month, 1);
        var until = CalendarHelper.UnixTimeDayFinish(year, month, total);
        var trs = TransactionRepository.Transactions(from, until);
        // OnlyReal leaves out recurring entries; otherwise virtual ones are added, using text day
        // keys such as "-03-01" to "-03-31" after the year for a 31-day March.
        var withRecurring = OnlyReal
            ? trs
            : [.. trs, .. RecurringRepository.VirtualTransactionsForMonth(
                              $"{year:D4}-{month:D2}-01", $"{year:D4}-{month:D2}-{total:D2}")];
        // A null selection means all accounts; an empty one means none and yields no transactions.
        // Unlike RangeTransactions, transfers are matched only on their source account here.
        var ids = _main.SelectedAccountIds;
        if (ids is null) return withRecurring;
        if (ids.Count == 0) return [];
        return withRecurring.Where(t => ids.Contains(t.AccountId)).ToList();
    }

    private List<DataTransaction> RangeTransactions(DateOnly fromDate, DateOnly toDate)
    {
        // Both ends are inclusive whole days, so a range from one date to the same date covers
        // that single day.
        var from = CalendarHelper.UnixTimeDayStart(fromDate.Year, fromDate.Month, fromDate.Day);
        var until = CalendarHelper.UnixTimeDayFinish(toDate.Year, toDate.Month, toDate.Day);
        var trs = TransactionRepository.Transactions(from, until);
        var withRecurring = OnlyReal
            ? trs
            : [.. trs, .. RecurringRepository.VirtualTransactionsRange(DayKey(fromDate), DayKey(toDate))];
        var ids = _main.SelectedAccountIds;
        if (ids is null) return withRecurring;
        if (ids.Count == 0) return [];
        // A transfer also counts when its destination account is selected, so money moved into a
        // selected account shows up in the range.
        return withRecurring.Where(t => ids.Contains(t.AccountId)
            || (t.Type == TransactionType.Transfer && ids.Contains(t.AccountToId))).ToList();
    }

    /// <summary>
    /// Packs year, month and day into one yyyymmdd number, so a later day always gives a larger
    /// key.
    /// </summary>
    private static long DayKey(DateOnly date) => date.Year * 10000L + date.Month * 100L + date.Day;

    /// <summary>
    /// The Unix seconds are turned into local time before the date is taken, so the day matches the
    /// user's calendar rather than UTC.
    /// </summary>
    private static DateOnly TransactionDate(DataTransaction transaction)
        => DateOnly.FromDateTime(System.DateTimeOffset.FromUnixTimeSeconds(transaction.DateTimeUnix).ToLocalTime().DateTime);

    /// <summary>Sum of a type in base currency, converting each native amount
    /// at that transaction's own date unless a fixed conversionDate is given;
    /// amounts without a rate are skipped.</summary>
    private static double ConvertedTotal(IEnumerable<DataTransaction> transactions, TransactionType type,
        DateOnly? conversionDate = null)
    {
        double sum = 0;
        // Only transactions of the requested type are summed, so transfers never enter income or
        // expense totals.
        foreach (var transaction in transactions.Where(t => t.Type == type))
        {
            var account = DataCenter.Shared.AccountById(transaction.AccountId);
            // Transactions whose account can no longer be found are skipped as well, not only
            // those without a rate.
            if (account is null) continue;
            if (AmountsStore.Shared.ToBase(transaction.Amount, account.CurrencyCode,
                    conversionDate ?? TransactionDate(transaction)) is double rateBased)
                sum += rateBased;
        }
        return sum;
    }

    private void RecomputeOverview()
    {
        var baseCode = DataSettings.Shared.BaseCurrencyCode;
        var end = DateOnly.FromDateTime(System.DateTime.Today);
        // The period ends today and includes it: for a 30-day period start is 29 days back, which
        // gives 30 days in all.
        var start = end.AddDays(-(SelectedOverviewPeriod.Days - 1));
        var transactions = RangeTransactions(start, end);

        // Both ends are shown in the current culture's short date format.
        OverviewPeriodText = $"{start.ToString("d", CultureInfo.CurrentCulture)} – {end.ToString("d", CultureInfo.CurrentCulture)}";
        OverviewFlowTitle = string.Format(CultureInfo.CurrentCulture,
            Properties.Resources.Title_IncomeExpensesPeriod, SelectedOverviewPeriod.Label);

        // Without a base currency nothing can be converted, so every figure shows the prompt and
        // the charts become empty models. The lists are still refreshed before returning.
        if (string.IsNullOrEmpty(baseCode))
        {
            OverviewStartBalanceText = OverviewIncomeText = OverviewExpenseText =
                OverviewNetText = OverviewEndBalanceText = OverviewExpenseTotalText =
                    Properties.Resources.Text_SetBaseCurrency;
            OverviewPieModel = new PlotModel();
            OverviewFlowModel = new PlotModel();
            OverviewExpenseLegend.Clear();
            RecomputeOverviewLists(end, baseCode);
            return;
        }

        double income = ConvertedTotal(transactions, TransactionType.Income);
        double expense = ConvertedTotal(transactions, TransactionType.Expense);
        double net = income - expense;
        // The opening balance is taken at the end of the day before start, so the period's own
        // transactions are not part of it.
        double startBalance = OverviewBalanceAt(start.AddDays(-1));
        double endBalance = OverviewBalanceAt(end);

        OverviewStartBalanceText = CurrencyFormat.Format(startBalance, baseCode);
        OverviewIncomeText = CurrencyFormat.Format(income, baseCode);
        OverviewExpenseText = CurrencyFormat.Format(expense, baseCode);
        OverviewNetText = CurrencyFormat.FormatSigned(net, baseCode);
        OverviewEndBalanceText = CurrencyFormat.Format(endBalance, baseCode);
        // The expense total is repeated for the donut card's own total line.
        OverviewExpenseTotalText = CurrencyFormat.Format(expense, baseCode);
        OverviewStartBalanceTone = ToneOf(startBalance);
        OverviewIncomeTone = ToneOf(income);
        OverviewExpenseTone = ToneOf(expense);
        OverviewNetTone = ToneOf(net);
        OverviewEndBalanceTone = ToneOf(endBalance);

        // The top 5 categories by spending get their own wedge; everything
        // past them folds into an "Other" wedge, and the legend lists the
        // same entries.
        var byCategory = ExpenseTotalsByCategory(transactions);
        // With seven categories, for example, the first five keep their own wedge and the last two
        // are summed into Other. Other is added only when that remainder is positive.
        var entries = byCategory.Take(5).ToList();
        double rest = byCategory.Skip(5).Sum(e => e.Total);
        if (rest > 0) entries.Add((Properties.Resources.Label_Other, rest));

        OverviewExpenseLegend.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            var (name, amount) = entries[i];
            // Shares are measured against the transaction-level expense total, while the entries
            // sum item amounts. A zero expense gives 0 % instead of dividing by zero.
            double share = expense > 0 ? amount / expense : 0;
            // BuildPieModel picks colours with the same Palette[i % Length] rule, so each legend
            // swatch matches its wedge.
            var color = Palette[i % Palette.Length];
            OverviewExpenseLegend.Add(new OverviewLegendEntry(
                name, share.ToString("P0", CultureInfo.CurrentCulture),
                CurrencyFormat.Format(amount, baseCode),
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B))));
        }

        OverviewPieModel = BuildPieModel(entries, baseCode, donut: true);
        OverviewFlowModel = BuildOverviewFlowModel(start, end, transactions);
        RecomputeOverviewLists(end, baseCode);
    }

    private static OverviewAmountTone ToneOf(double amount) => amount switch
    {
        > 0 => OverviewAmountTone.Positive,
        < 0 => OverviewAmountTone.Negative,
        _ => OverviewAmountTone.Zero
    };

    /// <summary>Balance of the selected accounts at the end of the date, in
    /// base currency; with recurring entries included the store's total is
    /// used.</summary>
    private double OverviewBalanceAt(DateOnly date)
    {
        // With recurring entries included the store computes the total itself, and a missing
        // result counts as 0.
        if (!OnlyReal) return AmountsStore.Shared.TotalInBase(date, _main.SelectedAccountIds) ?? 0;
        // A null selection means every account is counted, matching the transaction filters above.
        var accounts = _main.SelectedAccountIds is null
            ? (IReadOnlyList<DataAccount>)DataCenter.Shared.Accounts
            : DataCenter.Shared.Accounts.Where(a => _main.SelectedAccountIds.Contains(a.Id)).ToList();
        var until = CalendarHelper.UnixTimeDayFinish(date.Year, date.Month, date.Day);
        double total = 0;
        foreach (var account in accounts)
        {
            // The balance is in the account's own currency and is converted at the requested date.
            // Accounts without a rate for that date add nothing.
            double balance = TransactionRepository.BalanceUpToDay(account.Id, until);
            if (AmountsStore.Shared.ToBase(balance, account.CurrencyCode, date) is double converted)
                total += converted;
        }
        return total;
    }

    /// <summary>Converted expense totals per category, largest first.</summary>
    private List<(string Name, double Total)> ExpenseTotalsByCategory(List<DataTransaction> transactions)
    {
        // Totals are keyed by category id and built from each expense's items. An item is
        // converted at its transaction's date and skipped when no rate exists.
        var totals = new Dictionary<long, double>();
        foreach (var t in transactions.Where(t => t.Type == TransactionType.Expense))
        {
            var account = DataCenter.Shared.AccountById(t.AccountId);
            if (account is null) continue;
            foreach (var item in t.Items)
            {
                if (AmountsStore.Shared.ToBase(item.Amount, account.CurrencyCode,
                        TransactionDate(t)) is not double rateBased) continue;
                totals[item.CategoryId] = totals.GetValueOrDefault(item.CategoryId) + rateBased;
            }
        }

        // A category that cannot be found is named "-"; several missing ids therefore give several
        // separate "-" entries.
        return totals.Select(kv => (
            Name: DataCenter.Shared.CategoryById(kv.Key)?.Name ?? "-",
            Total: kv.Value))
            .OrderByDescending(e => e.Total).ToList();
    }

    /// <summary>Pie whose slices describe their amount and share, optionally
    /// hollowed into a donut without slice labels.</summary>
    private static PlotModel BuildPieModel(List<(string Name, double Total)> entries, string currency, bool donut = false)
    {
        var model = new PlotModel();
        // With no entries an empty model is returned, so the view shows a blank chart.
        if (entries.Count == 0) return model;
        var series = new CaptionPieSeries
        {
            StrokeThickness = 1,
            InsideLabelPosition = 0.7,
            AngleSpan = 360,
            StartAngle = 0,
            InnerDiameter = donut ? 0.62 : 0
        };
        // Labels are blanked for the donut, which leaves slice details to the DescribeSlice
        // tooltip.
        if (donut)
        {
            series.InsideLabelFormat = "";
            series.OutsideLabelFormat = "";
        }
        for (int i = 0; i < entries.Count; i++)
            series.Slices.Add(new PieSlice(entries[i].Name, entries[i].Total)
                { Fill = Palette[i % Palette.Length] });
        // The total is captured once for the tooltips: a slice of 25 out of 200 shows a 12.5 %
        // share, formatted by culture.
        double total = entries.Sum(e => e.Total);
        series.DescribeSlice = slice =>
        {
            string amount = CurrencyFormat.Format(slice.Value, currency);
            string share = total > 0 ? $" ({slice.Value / total:P1})" : "";
            return $"{slice.Label}{System.Environment.NewLine}{amount}{share}";
        };
        model.Series.Add(series);
        return model;
    }

    /// <summary>Overview's income-vs-expenses card: grouped bars over the
    /// selected period, aggregated by converted amount (a multi-currency
    /// monthly report would mix native units otherwise). Buckets are daily
    /// over <=30 days, weekly over <=90 and monthly beyond.</summary>
    private PlotModel BuildOverviewFlowModel(DateOnly start, DateOnly end,
        List<DataTransaction> transactions)
    {
        var baseCurrency = DataSettings.Shared.BaseCurrencyCode;
        var buckets = new List<(DateOnly Start, DateOnly End, string Label, string Tip)>();
        // Bucket size follows the period length. A 90-day period, for example, yields 13 weekly
        // buckets, the last holding 6 days because its end is clipped to end.
        if (SelectedOverviewPeriod.Days <= 30)
        {
            for (var d = start; d <= end; d = d.AddDays(1))
                buckets.Add((d, d, d.ToString("dd MMM", CultureInfo.CurrentCulture),
                    d.ToString("D", CultureInfo.CurrentCulture)));
        }
        else if (SelectedOverviewPeriod.Days <= 90)
        {
            for (var d = start; d <= end; d = d.AddDays(7))
            {
                var e = d.AddDays(6) > end ? end : d.AddDays(6);
                buckets.Add((d, e, d.ToString("dd MMM", CultureInfo.CurrentCulture),
                    $"{d.ToString("d", CultureInfo.CurrentCulture)} – {e.ToString("d", CultureInfo.CurrentCulture)}"));
            }
        }
        else
        {
            // Monthly buckets clip to the period so the series starts on
            // `start` and aligns with the balance points (which ride each
            // bucket's own end date).
            for (var m = new DateOnly(start.Year, start.Month, 1); m <= end; m = m.AddMonths(1))
            {
                // The first month is clipped at start, so its bucket covers only the part of the
                // month inside the period.
                var bucketStart = m < start ? start : m;
                var bucketEnd = m.AddMonths(1).AddDays(-1);
                var clippedEnd = bucketEnd > end ? end : bucketEnd;
                buckets.Add((bucketStart, clippedEnd, m.ToString("MMM yy", CultureInfo.CurrentCulture),
                    m.ToString("MMMM yyyy", CultureInfo.CurrentCulture)));
            }
        }

        var model = new PlotModel();
        // The labels array is shared by the balance tooltip and the bottom axis formatter, which
        // read it after the loop below fills it.
        var labels = new string[buckets.Count];
        var incomeSeries = new CaptionBarSeries
        {
            Title = Properties.Resources.Option_Income,
            FillColor = ChartTheme.Income,
            StrokeThickness = 0,
            DescribeBar = bar => Tip(bar, Properties.Resources.Option_Income)
        };
        var expenseSeries = new CaptionBarSeries
        {
            Title = Properties.Resources.Option_Expenses,
            FillColor = ChartTheme.Expense,
            StrokeThickness = 0,
            DescribeBar = bar => Tip(bar, Properties.Resources.Option_Expenses)
        };
        // The point tooltip numbers buckets from 1 and takes the label from the array that matches
        // the point's X index.
        var balanceSeries = new CaptionLineSeries
        {
            Title = Properties.Resources.Header_Balance,
            Color = ChartTheme.Transfer,
            MarkerFill = ChartTheme.Transfer,
            MarkerStroke = ChartTheme.Transfer,
            MarkerType = MarkerType.Circle,
            MarkerSize = 2.5,
            StrokeThickness = 2,
            DescribePoint = p => $"{(int)p.X + 1}. {labels[(int)p.X]}{System.Environment.NewLine}"
                + $"{Properties.Resources.Header_Balance}: " + CurrencyFormat.Format(p.Y, baseCurrency)
        };
        for (int i = 0; i < buckets.Count; i++)
        {
            var bucket = buckets[i];
            // The filter is lazy, so each of the two ConvertedTotal calls below runs it over the
            // transactions again.
            var bucketTransactions = transactions.Where(t =>
            {
                var date = TransactionDate(t);
                return date >= bucket.Start && date <= bucket.End;
            });
            double income = ConvertedTotal(bucketTransactions, TransactionType.Income);
            double expense = ConvertedTotal(bucketTransactions, TransactionType.Expense);
            // Within slot i income spans i-0.42 to i-0.03 and expense spans i+0.03 to i+0.42,
            // which leaves a 0.06 gap centred on the bucket index.
            incomeSeries.Items.Add(new RectangleBarItem(i - 0.42, 0, i - 0.03, income));
            expenseSeries.Items.Add(new RectangleBarItem(i + 0.03, 0, i + 0.42, expense));
            // The balance point uses the bucket's clipped end date, so the last point is today's
            // balance.
            balanceSeries.Points.Add(new DataPoint(i, OverviewBalanceAt(bucket.End)));
            labels[i] = bucket.Label;
        }

        model.Series.Add(incomeSeries);
        model.Series.Add(expenseSeries);
        model.Series.Add(balanceSeries);
        // The axis runs from -0.5 to Count-0.5 so every bucket gets one full unit. A daily chart
        // with more than 14 buckets labels every fifth day.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = -0.5,
            Maximum = buckets.Count - 0.5,
            MajorStep = SelectedOverviewPeriod.Days <= 30 && buckets.Count > 14 ? 5 : 1,
            MinorStep = 1,
            LabelFormatter = value =>
            {
                // Ticks are rounded to the nearest bucket index, and ticks outside the buckets get
                // no label.
                int index = (int)System.Math.Round(value);
                return index >= 0 && index < labels.Length ? labels[index] : "";
            }
        });
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            MinimumPadding = 0.05,
            MaximumPadding = 0.1,
            MajorGridlineStyle = LineStyle.Solid
        });
        model.IsLegendVisible = true;
        model.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.BottomCenter,
            LegendPlacement = LegendPlacement.Outside,
            LegendOrientation = LegendOrientation.Horizontal
        });
        return model;

        string Tip(RectangleBarItem bar, string title)
        {
            // The bar's centre rounds to its bucket index. An index outside the bucket list yields
            // an empty period, and the tooltip then shows only the amount line.
            var index = (int)System.Math.Round((bar.X0 + bar.X1) / 2d);
            var period = index >= 0 && index < buckets.Count ? buckets[index].Tip : "";
            // Bars start at zero, so Y1, the bar's top, is the bucket's amount.
            var amount = title + ": " + CurrencyFormat.Format(bar.Y1, baseCurrency);
            if (period.Length != 0)
            {
                return period + System.Environment.NewLine + amount;
            }

            return amount;
        }
    }
}
