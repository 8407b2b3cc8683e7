/*
 * Builds the expense report's detail pane for the selected category row, plus the Pro per-category
 * breakdown for the main screen's month. RecomputeExpenseSelection filters the cached current and
 * previous period lines by the row and fills the amount, share and change texts. It then merges
 * those lines into per-transaction entries, publishes them and builds a six-bar trend chart.
 * PublishExpenseTransactions and the toggle command share _expenseTransactionEntries, so entries
 * must be rebuilt before they are published. RecomputeCategoryBreakdown works on its own, summing
 * items per category in the base currency for the list and the pie.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.Themes;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Axis = OxyPlot.Axes.Axis;

using FontWeights = System.Windows.FontWeights;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // 優先使用分類本身設定的顏色；無法解析時退回調色盤。
    private static Brush CategoryBrush(long categoryId)
    {
        // The palette fallback is indexed by the absolute id modulo its length: with five colours,
        // ids 7 and -7 both pick index 2.
        var col = DataCenter.Shared.CategoryById(categoryId)?.Color;
        if (!string.IsNullOrWhiteSpace(col))
        {
            // An unparsable colour string makes the converter throw FormatException, which drops
            // through to the palette.
            try { return (Brush)new BrushConverter().ConvertFromString(col)!; }
            catch (FormatException) { }
        }
        var p = Palette[(int)(Math.Abs(categoryId) % Palette.Length)];
        return new SolidColorBrush(Color.FromArgb(p.A, p.R, p.G, p.B));
    }

    /// <summary>
    /// Flips only the collapsed or expanded flag and re-publishes the entries already built; the
    /// filtering is not run again.
    /// </summary>
    [RelayCommand]
    private void ToggleAllExpenseTransactions()
    {
        ExpenseShowingAllTransactions = !ExpenseShowingAllTransactions;
        PublishExpenseTransactions();
    }

    /// <summary>
    /// Combines all three fields, so a "no subcategory" row and a real row with the same ids get
    /// different keys, for example "12:3:False" and "12:3:True". A null row gives a null key.
    /// </summary>
    private static string ExpenseRowKey(ExpenseCategoryRow row)
        => row is null ? null : $"{row.CategoryId}:{row.ParentCategoryId}:{row.IsNoSubcategory}";

    private void RecomputeExpenseSelection()
    {
        // Clears the list, the entries and the expand flag before anything else, so a null
        // selection leaves an empty list and a blank chart.
        var row = SelectedExpenseCategoryRow;
        ExpenseRecentTransactions.Clear();
        _expenseTransactionEntries = new List<ExpenseTransactionEntry>();
        ExpenseShowingAllTransactions = false;
        if (row is null)
        {
            ExpenseTrendModel = new PlotModel();
            return;
        }

        // For subcategory rows, ids 0/0 mean the uncategorized row, which matches lines with no
        // category. A no-subcategory row matches lines booked directly on its parent
        // (Category.ParentId == 0). Any other subcategory row matches its exact category id.
        // Top-level rows match every line under that parent. The same predicate appears for
        // previous lines and per trend bar and must stay identical.
        var currentLines = _expenseCurrentLines
            .Where(line => row.IsSubcategory
                ? row.CategoryId == 0 && row.ParentCategoryId == 0
                    ? line.Category is null
                    : row.IsNoSubcategory
                        ? ParentId(line) == row.ParentCategoryId && line.Category?.ParentId == 0
                        : line.Category?.Id == row.CategoryId
                : ParentId(line) == row.CategoryId)
            .ToList();
        // The share is measured against every current line, not just this row's lines, so the
        // shares of the top-level rows add up to the whole pie.
        var pieTotal = _expenseCurrentLines.Sum(x => x.ConvertedAmount);
        var rowTotal = currentLines.Sum(x => x.ConvertedAmount);
        ExpenseTrendTitle = string.Format(Properties.Resources.Text_CategoryTrendOf, row.Name);
        ExpenseSelectedAmountText = CurrencyFormat.Format(rowTotal, SelectedReportCurrencyCode);
        ExpenseSelectedShareText = FormatShare(rowTotal, pieTotal);

        var previousLines = _expensePreviousLines
            .Where(line => row.IsSubcategory
                ? row.CategoryId == 0 && row.ParentCategoryId == 0
                    ? line.Category is null
                    : row.IsNoSubcategory
                        ? ParentId(line) == row.ParentCategoryId && line.Category?.ParentId == 0
                        : line.Category?.Id == row.CategoryId
                : ParentId(line) == row.CategoryId);
        var previousTotal = previousLines.Sum(x => x.ConvertedAmount);
        var change = ChangePercent(rowTotal, previousTotal);
        // A null change result is shown as the "new" status text instead of a percentage.
        ExpenseSelectedChangeText = change is null ? Properties.Resources.Status_New : FormatSignedPercent(change.Value);

        ExpenseSelectedDetailLabel = row.IsSubcategory
            ? Properties.Resources.Label_ParentCategory
            : Properties.Resources.Label_LargestSubcategory;
        // For a top-level row, shows the subcategory with the largest summed amount. Lines on the
        // parent itself show as "no subcategory" and lines with no category as uncategorized. "-"
        // appears when the row has no lines.
        ExpenseSelectedDetailText = row.IsSubcategory
            ? ParentName(row.ParentCategoryId)
            : currentLines
                .GroupBy(SubcategoryKey)
                .OrderByDescending(g => g.Sum(x => x.ConvertedAmount))
                .Select(g => g.First().Category?.ParentId == 0 ? Properties.Resources.Label_NoSubcategory : g.First().Category?.Name ?? Properties.Resources.Label_Uncategorized)
                .FirstOrDefault() ?? "-";

        // A transaction split into several items matching this row is merged into one entry,
        // summed both in the account currency and in the report currency, and entries are listed
        // newest first, so the collapsed list shows the five most recent.
        var transactionGroups = currentLines.GroupBy(x => x.Transaction.Id).OrderByDescending(g => g.First().Transaction.DateTimeUnix).ToList();
        foreach (var group in transactionGroups)
        {
            var first = group.First();
            // The account-currency sum is formatted with the first line's account currency code.
            // The report-currency sum uses the converted amounts.
            var baseAmount = group.Sum(x => x.Item.Amount);
            var reportAmount = group.Sum(x => x.ConvertedAmount);
            _expenseTransactionEntries.Add(new ExpenseTransactionEntry(
                first.Transaction,
                first.Date.ToString("d", CultureInfo.CurrentCulture),
                string.IsNullOrWhiteSpace(first.Transaction.Payee) ? first.Transaction.Title : $"{first.Transaction.Title} · {first.Transaction.Payee}",
                row.IsSubcategory ? row.Name : first.Category?.Name ?? Properties.Resources.Label_Uncategorized,
                CurrencyFormat.Format(baseAmount, first.Account.CurrencyCode),
                first.Account.CurrencyCode,
                CurrencyFormat.Format(reportAmount, SelectedReportCurrencyCode)));
        }
        ExpenseTransactionsTitle = string.Format(Properties.Resources.Text_TransactionsIn, row.Name);
        // Publishing runs after the entries are built; the trend chart is built last.
        PublishExpenseTransactions();
        ExpenseTrendModel = BuildExpenseTrendModel(row);
    }

    private void PublishExpenseTransactions()
    {
        ExpenseRecentTransactions.Clear();
        // Entries are newest first, so the collapsed view's first five are the most recent.
        foreach (var entry in ExpenseShowingAllTransactions ? _expenseTransactionEntries : _expenseTransactionEntries.Take(5))
            ExpenseRecentTransactions.Add(entry);
        // With more than five entries the text acts as a toggle label; 8 entries collapsed give
        // the "view all (8)" text. Five or fewer show only the count.
        ExpenseViewAllText = _expenseTransactionEntries.Count > 5
            ? ExpenseShowingAllTransactions
                ? Properties.Resources.Button_ShowRecentTransactions
                : string.Format(Properties.Resources.Button_ViewAllTransactions, _expenseTransactionEntries.Count)
            : string.Format(Properties.Resources.Text_TransactionCount, _expenseTransactionEntries.Count);
    }

    private PlotModel BuildExpenseTrendModel(ExpenseCategoryRow row)
    {
        // 記錄期間是包含起訖日的區間；自訂期間的趨勢以所選期間長度往前回推，
        // 六個柱子各自對應一個標籤與 tooltip。
        var periodDays = _expenseRangeEnd.DayNumber - _expenseRangeStart.DayNumber + 1;
        var periods = new List<(DateOnly From, DateOnly To, string Label, string Tooltip)>();
        // Offsets run from 5 down to 0, so index 0 is the oldest period and index 5 is the
        // selected one. For a month starting Mar 1, offset 5 gives Oct 1 to Oct 31 of the prior
        // year.
        for (var offset = 5; offset >= 0; offset--)
        {
            DateOnly from, to;
            switch (SelectedExpensePeriodKind)
            {
                case ExpenseReportPeriodKind.Month:
                    from = _expenseRangeStart.AddMonths(-offset);
                    to = _expenseRangeStart.AddMonths(-offset + 1).AddDays(-1);
                    break;
                case ExpenseReportPeriodKind.Quarter:
                    from = _expenseRangeStart.AddMonths(-offset * 3);
                    to = _expenseRangeStart.AddMonths((-offset + 1) * 3).AddDays(-1);
                    break;
                case ExpenseReportPeriodKind.Year:
                    from = _expenseRangeStart.AddYears(-offset);
                    to = _expenseRangeStart.AddYears(-offset + 1).AddDays(-1);
                    break;
                default:
                    // Custom ranges shift back by whole range lengths: with 7 days, offset 1 turns
                    // Jan 10–16 into Jan 3–9.
                    from = _expenseRangeStart.AddDays(-offset * periodDays);
                    to = _expenseRangeEnd.AddDays(-offset * periodDays);
                    break;
            }

            string label = SelectedExpensePeriodKind switch
            {
                ExpenseReportPeriodKind.Month => from.ToString("MMM", CultureInfo.CurrentCulture),
                ExpenseReportPeriodKind.Quarter => string.Format(Properties.Resources.Text_QuarterLabel, ((from.Month - 1) / 3) + 1, from.ToString("yy", CultureInfo.CurrentCulture)),
                ExpenseReportPeriodKind.Year => from.Year.ToString(CultureInfo.CurrentCulture),
                _ => from.ToString("d", CultureInfo.CurrentCulture),
            };
            string tooltip = SelectedExpensePeriodKind switch
            {
                ExpenseReportPeriodKind.Month => from.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
                ExpenseReportPeriodKind.Quarter => string.Format(Properties.Resources.Text_QuarterLabel, ((from.Month - 1) / 3) + 1, from.ToString("yyyy", CultureInfo.CurrentCulture)),
                ExpenseReportPeriodKind.Year => from.Year.ToString(CultureInfo.CurrentCulture),
                _ => from.ToString("d", CultureInfo.CurrentCulture) + " – " + to.ToString("d", CultureInfo.CurrentCulture),
            };
            periods.Add((from, to, label, tooltip));
        }

        var model = new PlotModel();
        var labels = new string[6];
        var trackerLabels = new string[6];
        var series = new CaptionBarSeries { StrokeThickness = 0, DescribeBar = item => {
            var amount = CurrencyFormat.Format(item.Y1, SelectedReportCurrencyCode);
            // Bars span i-0.28 to i+0.28, so their midpoint rounds back to the period index whose
            // tooltip is prepended to the amount.
            var index = (int)Math.Round((item.X0 + item.X1) / 2);
            return index >= 0 && index < trackerLabels.Length && !string.IsNullOrEmpty(trackerLabels[index])
                ? trackerLabels[index] + Environment.NewLine + amount
                : amount;
        } };
        for (var i = 0; i < periods.Count; i++)
        {
            // Each bar reloads lines for its own range without extra filters, then applies the
            // same row predicate.
            var total = BuildExpenseLines(periods[i].From, periods[i].To, SelectedReportCurrencyCode, null, null)
                .Where(line => row.IsSubcategory
                    ? row.CategoryId == 0 && row.ParentCategoryId == 0
                        ? line.Category is null
                        : row.IsNoSubcategory
                            ? ParentId(line) == row.ParentCategoryId && line.Category?.ParentId == 0
                            : line.Category?.Id == row.CategoryId
                    : ParentId(line) == row.CategoryId)
                .Sum(x => x.ConvertedAmount);
            // The latest period is drawn in full colour and earlier ones at alpha 85.
            series.Items.Add(new(i - 0.28, 0, i + 0.28, total) {
                Color = i == periods.Count - 1
                    ? ChartTheme.Transfer
                    : OxyColor.FromAColor(85, ChartTheme.Transfer),
            });
            labels[i] = periods[i].Label;
            trackerLabels[i] = periods[i].Tooltip;
        }

        model.Series.Add(series);
        // The range -0.5 to 5.5 with step 1 puts a tick under each bar; the formatter maps the
        // tick back to its label and leaves it blank outside 0–5.
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = -0.5, Maximum = 5.5, MajorStep = 1,
            LabelFormatter = x => { int i = (int)Math.Round(x); return i < 0 || i >= labels.Length ? "" : labels[i]; } });
        // No padding below the data lets the bars sit on the axis floor; 12% headroom above keeps
        // the tallest bar clear of the top.
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, MinimumPadding = 0, MaximumPadding = 0.12, MajorGridlineStyle = LineStyle.Solid });
        return model;
    }

    private void RecomputeCategoryBreakdown()
    {
        // 付費版固定顯示主畫面所選月份的分類分布。
        if (!IsPro) return;

        var baseCode = DataSettings.Shared.BaseCurrencyCode;
        var txs = MonthTransactions(_main.Year, _main.Month);
        var monthStart = new DateOnly(_main.Year, _main.Month, 1);

        var wantType = SelectedReport == ReportType.IncomeByCategory
            ? TransactionType.Income : TransactionType.Expense;

        // Without a base currency nothing can be converted, so the pie and list are cleared and
        // the total text prompts for one.
        if (string.IsNullOrEmpty(baseCode))
        {
            CategoryPieModel = new PlotModel();
            CategoryBreakdownList.Clear();
            CategoryBreakdownTotalText = Properties.Resources.Text_SetBaseCurrency;
            return;
        }

        var totals = new Dictionary<long, double>();
        foreach (var tx in txs.Where(t => t.Type == wantType))
        {
            var account = DataCenter.Shared.AccountById(tx.AccountId);
            if (account is null) continue;
            foreach (var item in tx.Items)
            {
                // Rates are taken at the month's first day. A null result means no conversion, and
                // that item is left out of both its category and the total.
                var v = AmountsStore.Shared.ToBase(item.Amount, account.CurrencyCode, monthStart);
                if (v is null) continue;
                totals[item.CategoryId] = totals.GetValueOrDefault(item.CategoryId) + v.Value;
            }
        }

        var slices = totals
            .Select(kv => (Name: DataCenter.Shared.CategoryById(kv.Key)?.Name ?? "-", Value: kv.Value))
            .OrderByDescending(e => e.Value).ToList();

        CategoryBreakdownList.Clear();
        // True only for the income report; each entry gets this flag.
        bool wanted = wantType == TransactionType.Income;
        foreach (var e in slices)
            CategoryBreakdownList.Add(new CategoryStatEntry(e.Name, CurrencyFormat.Format(e.Value, baseCode), wanted));
        CategoryBreakdownTotalText = CurrencyFormat.Format(slices.Sum(e => e.Value), baseCode);
        CategoryPieModel = BuildPieModel(slices, baseCode, false);
    }
}
