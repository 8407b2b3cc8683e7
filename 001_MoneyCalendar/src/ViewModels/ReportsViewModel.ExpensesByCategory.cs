/*
 * Builds two report areas: short overview lists of overdue and upcoming transactions, and a
 * per-category breakdown of expenses (or income, when IsIncomeCategoryReport is set) for a chosen
 * span. RecomputeOverviewLists filters the loaded transactions by the selected accounts and
 * refills three observable collections through CreateOverviewEntry and ReplaceEntries. The period
 * commands move the shared year and month on _main or shift the custom dates.
 * RecomputeExpensesByCategory reads the span from ExpenseRange and converts the current and the
 * previous equal-length span into lines with BuildExpenseLines. It then sets the summary texts and
 * calls RebuildExpenseCategoryRows. The lines are cached in _expenseCurrentLines and
 * _expensePreviousLines, so ToggleExpenseCategory can rebuild rows without converting again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Converters;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.Themes;
using OxyPlot;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // ----- Overview sections -----

    private void RecomputeOverviewLists(DateOnly today, string baseCurrency)
    {
        // Entries strictly before this start-of-day value are overdue, so anything dated today
        // never appears in the overdue list.
        var todayStart = CalendarHelper.UnixTimeDayStart(today.Year, today.Month, today.Day);
        // A null selection means all accounts and is treated as no restriction in every filter
        // below; an empty set matches no transaction.
        var selectedIds = _main.SelectedAccountIds;
        var all = TransactionRepository.LoadTransactions();
        // Overdue means any real entry not yet done (planned or missed) dated before today's start;
        // the newest five are shown first.
        var overdue = all.Where(t => !t.IsVirtual && t.State != TransactionState.Done && t.AccountId > 0 && (selectedIds == null || selectedIds.Contains(t.AccountId)) && t.DateTimeUnix < todayStart).OrderByDescending(t => t.DateTimeUnix).Take(5);
        // The overdue query is lazy, so it is only evaluated inside ReplaceEntries, after the
        // target collection has been cleared.
        ReplaceEntries(OverviewOverdue, overdue.Select(t => CreateOverviewEntry(t, baseCurrency, Resources.Status_Overdue, OverviewTheme.Brush("InkRed"))));

        // Bounds the recurring projections only; real planned entries are not limited by this
        // date.
        var horizon = today.AddYears(5);
        // Only planned real entries count as upcoming. Recurring projections are added up to five
        // years ahead unless only real transactions are wanted.
        var upcomingSource = all.Where(t => t.State == TransactionState.Planned && t.AccountId > 0 && (selectedIds == null || selectedIds.Contains(t.AccountId))).ToList();
        // Projections are appended after the real planned entries, and the date sort below
        // interleaves the two kinds.
        if (!OnlyReal)
            upcomingSource.AddRange(RecurringRepository.VirtualTransactionsRange(DayKey(today), DayKey(horizon)).Where(t => t.AccountId > 0 && (selectedIds == null || selectedIds.Contains(t.AccountId))));
        // Real planned entries have no lower date bound here, so one dated before today can be
        // listed too; UpcomingStatus clamps its distance to zero and labels it as today.
        ReplaceEntries(OverviewUpcomingIncome, upcomingSource.Where(t => t.Type == TransactionType.Income).OrderBy(t => t.DateTimeUnix).Take(5).Select(t => CreateOverviewEntry(t, baseCurrency, UpcomingStatus(t, today), OverviewTheme.Brush("PaidGreen"))));
        ReplaceEntries(OverviewUpcomingExpenses, upcomingSource.Where(t => t.Type == TransactionType.Expense).OrderBy(t => t.DateTimeUnix).Take(5).Select(t => CreateOverviewEntry(t, baseCurrency, UpcomingStatus(t, today), OverviewTheme.Brush("InkRed"))));
    }

    private static string UpcomingStatus(DataTransaction transaction, DateOnly today)
    {
        // The transaction's date is its local wall-clock day - subtract
        // directly rather than via start-of-day UTC arithmetic.
        var daysAway = Math.Max(0, TransactionDate(transaction).DayNumber - today.DayNumber);
        // Example: a date two days after today gives 2 and Text_InDays formatted with 2; the next
        // day gives Tomorrow; today or any earlier date gives Today.
        return daysAway switch { 0 => Resources.Text_Today, 1 => Resources.Text_Tomorrow, _ => string.Format(Resources.Text_InDays, daysAway) };
    }

    private static OverviewTransactionEntry CreateOverviewEntry(DataTransaction transaction, string baseCurrency, string status, Brush accent)
    {
        var transactionDate = TransactionDate(transaction);
        var account = DataCenter.Shared.AccountById(transaction.AccountId);
        // Amount is null when the account is not found or no base currency is set; a null from
        // ToBase is handled the same way, and each case is displayed as "-".
        var amount = account is null || string.IsNullOrEmpty(baseCurrency) ? null : AmountsStore.Shared.ToBase(transaction.Amount, account.CurrencyCode, transactionDate);
        // Blank titles fall back to the untitled label, and the date uses the current culture's
        // short date pattern.
        return new OverviewTransactionEntry(string.IsNullOrWhiteSpace(transaction.Title) ? Resources.Text_UntitledTransaction : transaction.Title, transactionDate.ToString("d", CultureInfo.CurrentCulture), account?.Name ?? Resources.Text_UnknownAccount, amount is null ? "-" : CurrencyFormat.Format(amount.Value, baseCurrency), status, accent);
    }

    private static void ReplaceEntries(ObservableCollection<OverviewTransactionEntry> target, IEnumerable<OverviewTransactionEntry> entries)
    {
        // Refilling the same collection instance, rather than assigning a new one, keeps existing
        // bindings attached to it.
        target.Clear();
        foreach (var entry in entries) target.Add(entry);
    }

    // Period navigation rides the shared month state: Month period moves one
    // month, Quarter three, Year twelve. Custom mode steps by the range's own
    // length, which keeps the two dates side by side.
    [RelayCommand]
    private void ShowPreviousExpensePeriod() => MoveExpensePeriod(-1);
    [RelayCommand]
    private void ShowNextExpensePeriod() => MoveExpensePeriod(1);

    [RelayCommand]
    private void ShowCurrentExpensePeriod()
    {
        var today = DateTime.Today;
        _main.Year = today.Year;
        _main.Month = today.Month;
        if (SelectedExpensePeriodKind == ExpenseReportPeriodKind.Custom)
        {
            // Inclusive day count of the custom range, e.g. 1st to 10th gives 10; reversed dates
            // give a negative difference, which Math.Max raises to 1.
            var length = Math.Max(1, (ExpenseCustomEnd.Date - ExpenseCustomStart.Date).Days + 1);
            ExpenseCustomEnd = today;
            // The range keeps its length and ends today, e.g. a 10-day range becomes today minus 9
            // days through today.
            ExpenseCustomStart = today.AddDays(-(length - 1));
        }
        RecomputeExpensesByCategory();
    }

    // Expand/collapse one parent category in place.
    [RelayCommand]
    private void ToggleExpenseCategory(ExpenseCategoryRow row)
    {
        // Only parent rows that have subcategories can expand, so leaf and uncategorized rows are
        // ignored.
        if (row is null || !row.CanExpand) return;
        // HashSet.Add returns false when the id is already present, so this single line toggles:
        // add when collapsed, remove when expanded.
        if (!_expandedExpenseCategories.Add(row.CategoryId)) _expandedExpenseCategories.Remove(row.CategoryId);
        // The key is taken before the rebuild because the rebuild clears the rows and would
        // otherwise lose the selection.
        var selectedKey = ExpenseRowKey(SelectedExpenseCategoryRow);
        RebuildExpenseCategoryRows(selectedKey);
    }

    private void MoveExpensePeriod(int direction)
    {
        if (SelectedExpensePeriodKind == ExpenseReportPeriodKind.Custom)
        {
            // Stepping by the whole length keeps consecutive ranges adjacent: March 1–10 moved
            // back gives February 19–28 in a non-leap year.
            var length = Math.Max(1, (ExpenseCustomEnd.Date - ExpenseCustomStart.Date).Days + 1);
            ExpenseCustomStart = ExpenseCustomStart.AddDays(direction * length);
            ExpenseCustomEnd = ExpenseCustomEnd.AddDays(direction * length);
        }
        else
        {
            var months = SelectedExpensePeriodKind switch
            {
                ExpenseReportPeriodKind.Month => 1, ExpenseReportPeriodKind.Quarter => 3,
                ExpenseReportPeriodKind.Year => 12, _ => 1
            };
            // Anchoring on day 1 keeps AddMonths from clamping the day; e.g. November moved
            // forward a quarter becomes February of the next year.
            var next = new DateTime(_main.Year, _main.Month, 1).AddMonths(direction * months);
            _main.Year = next.Year;
            _main.Month = next.Month;
        }
    }

    // The shared month plus the period selection decides the span:
    // Month = the whole selected month; Quarter = the calendar quarter
    // containing it; Year = the selected year; Custom = the user's own
    // date range, in either order.
    private (DateOnly Start, DateOnly End) ExpenseRange()
    {
        if (SelectedExpensePeriodKind == ExpenseReportPeriodKind.Custom)
        {
            var customStart = DateOnly.FromDateTime(ExpenseCustomStart.Date);
            var customEnd = DateOnly.FromDateTime(ExpenseCustomEnd.Date);
            // The dates are swapped when the end comes before the start, so later code can assume
            // Start <= End.
            return customStart <= customEnd ? (customStart, customEnd) : (customEnd, customStart);
        }
        return SelectedExpensePeriodKind switch
        {
            ExpenseReportPeriodKind.Month => (new DateOnly(_main.Year, _main.Month, 1),
                new DateOnly(_main.Year, _main.Month, DateTime.DaysInMonth(_main.Year, _main.Month))),
            ExpenseReportPeriodKind.Quarter => QuarterRange(_main.Year, _main.Month),
            ExpenseReportPeriodKind.Year => (new DateOnly(_main.Year, 1, 1), new DateOnly(_main.Year, 12, 31)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private static (DateOnly Start, DateOnly End) QuarterRange(int year, int month)
    {
        // Maps a month to its quarter's first month, e.g. August: (8-1)/3*3+1 = 7, giving July 1
        // to September 30.
        var quarterStart = ((month - 1) / 3) * 3 + 1;
        var start = new DateOnly(year, quarterStart, 1);
        return (start, start.AddMonths(3).AddDays(-1));
    }

    // The report: converts every transaction row into the report currency,
    // sums by parent category, and compares with the previous span of the
    // same length.
    private void RecomputeExpensesByCategory()
    {
        // Without Pro the method returns early and every report property keeps its previous value.
        if (!IsPro) return;

        var currency = SelectedReportCurrencyCode;
        if (string.IsNullOrWhiteSpace(currency))
        {
            currency = DataSettings.Shared.BaseCurrencyCode;
            if (string.IsNullOrWhiteSpace(currency))
            {
                // With no report or base currency, the outputs are cleared and a prompt to set the
                // base currency is shown in place of the totals.
                ExpenseTotalText = ExpenseDailyAverageText = Resources.Text_SetBaseCurrency;
                ExpenseHasData = false;
                ExpenseCategoryRows.Clear();
                ExpenseRecentTransactions.Clear();
                ExpenseTrendModel = new PlotModel();
                return;
            }
            // The flag is raised only around this assignment, so code that checks it can tell the
            // currency was filled in here and not picked by the user.
            _settingReportCurrency = true;
            SelectedReportCurrencyCode = currency;
            _settingReportCurrency = false;
        }

        (_expenseRangeStart, _expenseRangeEnd) = ExpenseRange();
        var days = _expenseRangeEnd.DayNumber - _expenseRangeStart.DayNumber + 1;
        var previousEnd = _expenseRangeStart.AddDays(-1);
        // The previous span has the same length and ends the day before: April 1–30 (30 days)
        // compares with March 2–31, not with calendar March.
        var previousStart = previousEnd.AddDays(-(days - 1));
        var missingCurrencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missingTransactions = new HashSet<long>();
        _expenseCurrentLines = BuildExpenseLines(_expenseRangeStart, _expenseRangeEnd, currency, missingCurrencies, missingTransactions);
        // Null sets are passed so that missing rates in the previous span do not show up in the
        // warning; BuildExpenseLines uses null-conditional Add calls for this.
        _expensePreviousLines = BuildExpenseLines(previousStart, previousEnd, currency, null, null);
        ExpensePeriodText = $"{_expenseRangeStart.ToString("d", CultureInfo.CurrentCulture)} – {_expenseRangeEnd.ToString("d", CultureInfo.CurrentCulture)}";
        ExpenseAccountsText = _main.SelectedAccountIds switch
        {
            null => Resources.Text_AllAccounts,
            { Count: 0 } => Resources.Text_NoAccounts,
            var ids => string.Format(Resources.Text_AccountsCount, ids.Count)
        };

        var total = _expenseCurrentLines.Sum(x => x.ConvertedAmount);
        var previousTotal = _expensePreviousLines.Sum(x => x.ConvertedAmount);
        ExpenseTotalText = CurrencyFormat.Format(total, currency);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // While only real transactions are shown and today lies inside the range before its last
        // day, the average uses elapsed days; e.g. April 1–30 on April 10 divides by 10, otherwise
        // by the full length.
        var daysElapsed = _expenseRangeStart <= today && today < _expenseRangeEnd && OnlyReal ? today.DayNumber - _expenseRangeStart.DayNumber + 1 : days;
        ExpenseDailyAverageText = CurrencyFormat.Format(daysElapsed > 0 ? total / daysElapsed : 0, currency);
        var change = ChangePercent(total, previousTotal);
        ExpenseChangeText = change is null ? "-" : FormatSignedPercent(change.Value);
        // For an expense report a drop is coloured as income and a rise as expense; an income
        // report reverses this. No previous data or no change gives the secondary colour.
        ExpenseChangeBrush = change is null ? AppColors.Secondary : change < 0 ? (IsIncomeCategoryReport ? AppColors.Expense : AppColors.Income) : change > 0 ? (IsIncomeCategoryReport ? AppColors.Income : AppColors.Expense) : AppColors.Secondary;
        ExpenseHasMissingRates = missingCurrencies.Count > 0;
        // The transaction count is of distinct ids, and the currencies are listed sorted and
        // without case-only duplicates.
        ExpenseMissingRatesText = missingCurrencies.Count == 0 ? "" : string.Format(Resources.Text_MissingRatesTransactions, missingTransactions.Count, string.Join(", ", missingCurrencies.Order()));
        ExpenseHasData = _expenseCurrentLines.Count > 0;
        // With no lines FirstOrDefault yields key 0 and value 0, so the largest-category text
        // becomes "-".
        var largest = ParentTotals(_expenseCurrentLines).OrderByDescending(x => x.Value).FirstOrDefault();
        ExpenseLargestCategoryText = largest.Value == 0 ? "-" : ParentName(largest.Key) + " · " + FormatShare(largest.Value, total);

        var selectedKey = ExpenseRowKey(SelectedExpenseCategoryRow);
        RebuildExpenseCategoryRows(selectedKey);
    }

    // Every transaction row whose date falls in the range becomes
    // one line PER CATEGORY ROW (a multi-category transaction is several
    // rows). Conversion happens once, here, per row - against the
    // transaction's account currency, at the row's own date.
    // Void / virtual rows are excluded when the user asked for real
    // transactions only.
    private List<ExpenseLine> BuildExpenseLines(DateOnly start, DateOnly end, string targetCurrency, HashSet<string> missingCurrencies, HashSet<long> missingTransactions)
    {
        // A row with no rate for the needed leg is SKIPPED and recorded,
        // never silently included.
        var type = IsIncomeCategoryReport ? TransactionType.Income : TransactionType.Expense;
        // Only the report's transaction type is kept; in real-only mode, virtual and not-yet-done
        // rows are dropped as well.
        var rows = RangeTransactions(start, end)
            .Where(t => t.Type == type)
            .Where(t => !OnlyReal || (!t.IsVirtual && t.State == TransactionState.Done));
        var lines = new List<ExpenseLine>();
        foreach (var t in rows)
        {
            var account = DataCenter.Shared.AccountById(t.AccountId);
            // Rows whose account cannot be found are dropped without being recorded as missing.
            if (account is null) continue;
            var date = TransactionDate(t);
            // Each item becomes its own line, so a transaction split across two categories adds
            // two lines that share the same transaction.
            foreach (var item in t.Items)
            {
                var converted = ConvertCurrency(item.Amount, account.CurrencyCode, targetCurrency, date);
                if (converted is null)
                {
                    missingCurrencies?.Add(account.CurrencyCode);
                    // Ids go into a set, so a transaction with several unconvertible items is
                    // counted once.
                    missingTransactions?.Add(t.Id);
                    continue;
                }
                var category = DataCenter.Shared.CategoryById(item.CategoryId);
                // A subcategory resolves to its parent, while a top-level or null category is its
                // own parent; a parent id that cannot be found leaves Parent null and groups the
                // line under 0.
                var parent = category?.ParentId > 0 ? DataCenter.Shared.CategoryById(category.ParentId) : category;
                lines.Add(new ExpenseLine(t, item, category, parent, account, date, converted.Value));
            }
        }
        return lines;
    }

    private static double? ConvertCurrency(double amount, string source, string target, DateOnly date)
    {
        // Zero amounts need no rate, so zero items are never reported as missing.
        if (amount == 0) return 0;
        // Codes are trimmed and upper-cased so that differences in case or spacing never force a
        // conversion.
        source = source.Trim().ToUpperInvariant();
        target = target.Trim().ToUpperInvariant();
        if (source == target) return amount;
        // An amount in currency X converts to the report currency at the rate
        // of that amount's own date: amount * Rate(source,date)/Rate(target,date).
        // A NaN rate (no entry for the currency on the date) yields null so the
        // row is skipped, never silently counted at 1.0.
        var sourceRate = AmountsStore.Shared.Rate(source, date);
        var targetRate = AmountsStore.Shared.Rate(target, date);
        if (double.IsNaN(sourceRate) || double.IsNaN(targetRate) || targetRate <= 0) return null;
        // Example: 100 with source rate 2 and target rate 4 converts to 100 * 2 / 4 = 50.
        return amount * sourceRate / targetRate;
    }

    // Converted amounts summed by parent category id (0 = none).
    private static Dictionary<long, double> ParentTotals(IEnumerable<ExpenseLine> lines) => lines.GroupBy(ParentId).ToDictionary(g => g.Key, g => g.Sum(x => x.ConvertedAmount));
    /// <summary>
    /// Lines without a resolved parent share id 0, the uncategorized group.
    /// </summary>
    private static long ParentId(ExpenseLine line) => line.Parent?.Id ?? 0;

    /// <summary>
    /// Id 0 and categories that can no longer be found both display as uncategorized.
    /// </summary>
    private static string ParentName(long id) => id == 0 ? Resources.Label_Uncategorized : DataCenter.Shared.CategoryById(id)?.Name ?? Resources.Label_Uncategorized;

    // One parent per row, its subcategories grouped and materialised only
    // for an expanded row.
    private void RebuildExpenseCategoryRows(string selectedKey = null)
    {
        // Callers may pass the key captured before a change; otherwise the current selection is
        // used.
        selectedKey ??= ExpenseRowKey(SelectedExpenseCategoryRow);
        var total = _expenseCurrentLines.Sum(x => x.ConvertedAmount);
        var parents = ParentTotals(_expenseCurrentLines).OrderByDescending(x => x.Value).ToList();
        var previousParents = ParentTotals(_expensePreviousLines);
        ExpenseCategoryRows.Clear();
        foreach (var parent in parents)
        {
            // Grouping by SubcategoryKey keeps lines booked directly on the parent apart from each
            // child category, and groups are ordered by descending total.
            var children = _expenseCurrentLines.Where(x => ParentId(x) == parent.Key).ToList().GroupBy(SubcategoryKey).OrderByDescending(g => g.Sum(x => x.ConvertedAmount)).ToList();
            // The uncategorized group (key 0) can never expand.
            var canExpand = parent.Key != 0 && children.Count > 0;
            var expanded = _expandedExpenseCategories.Contains(parent.Key);
            // A parent absent from the previous span gets 0, which makes ChangePercent null and
            // labels the row as new.
            ExpenseCategoryRows.Add(CreateExpenseRow(parent.Key, 0, false, ParentName(parent.Key), parent.Value, previousParents.GetValueOrDefault(parent.Key), total, false, canExpand, expanded));
            if (!expanded) continue;
            foreach (var child in children)
            {
                var first = child.First();
                // A line whose category has no parent was booked on the parent itself and is
                // labelled "no subcategory".
                var direct = first.Category?.ParentId == 0;
                var id = first.Category?.Id ?? 0;
                // The previous amount for a child is matched on both the parent id and the
                // subcategory key over the previous span's lines.
                var previous = _expensePreviousLines.Where(x => ParentId(x) == parent.Key && SubcategoryKey(x) == child.Key).Sum(x => x.ConvertedAmount);
                ExpenseCategoryRows.Add(CreateExpenseRow(id, parent.Key, direct, direct ? Resources.Label_NoSubcategory : first.Category?.Name ?? Resources.Label_Uncategorized, child.Sum(x => x.ConvertedAmount), previous, total, true, false, false));
            }
        }
        // The earlier selection is restored by key; if it is gone the first row is chosen, and
        // null when there are no rows.
        SelectedExpenseCategoryRow = ExpenseCategoryRows.FirstOrDefault(x => ExpenseRowKey(x) == selectedKey) ?? ExpenseCategoryRows.FirstOrDefault();
    }

    /// <summary>
    /// The prefixes stop a direct category and a child category with the same id from producing the
    /// same key.
    /// </summary>
    private static string SubcategoryKey(ExpenseLine line) => line.Category switch { null => "uncategorized", { ParentId: 0 } c => $"direct:{c.Id}", var c => $"child:{c.Id}" };
    private ExpenseCategoryRow CreateExpenseRow(long categoryId, long parentId, bool noSubcategory, string name, double amount, double previous, double total, bool subcategory, bool canExpand, bool expanded)
    {
        // The bar length is scaled to the largest parent total (at least 1): a 500 amount against
        // a 1000 maximum gives 55, clamped to 2–110.
        var maxParent = Math.Max(1, ParentTotals(_expenseCurrentLines).Values.DefaultIfEmpty(1).Max());
        var change = ChangePercent(amount, previous);
        // Subcategory rows use the parent's colour and a 44-unit left indent.
        return new ExpenseCategoryRow(categoryId, parentId, subcategory, noSubcategory, name, CurrencyFormat.Format(amount, SelectedReportCurrencyCode), FormatShare(amount, total), change is null ? Resources.Status_New : FormatSignedPercent(change.Value), Math.Clamp(Math.Abs(amount) / maxParent * 110, 2, 110), CategoryBrush(parentId > 0 ? parentId : categoryId), canExpand, expanded, subcategory ? new Thickness(44, 0, 0, 0) : new Thickness(0), amount);
    }
    /// <summary>
    /// A near-zero previous value gives null rather than dividing by zero; dividing by the absolute
    /// value keeps the sign meaningful, e.g. 150 vs 100 gives +50.
    /// </summary>
    private static double? ChangePercent(double current, double previous) => Math.Abs(previous) < 0.000001 ? null : (current - previous) / Math.Abs(previous) * 100;

    /// <summary>
    /// Only positive values get an explicit "+"; negative values carry the minus sign from number
    /// formatting.
    /// </summary>
    private static string FormatSignedPercent(double value) => (value > 0 ? "+" : "") + value.ToString("N1", CultureInfo.CurrentCulture) + "%";
    /// <summary>
    /// Tiny positive shares show as "&lt;0.1%", e.g. 5 of 10000 is 0.05%; a near-zero total gives
    /// "-".
    /// </summary>
    private static string FormatShare(double amount, double total) => Math.Abs(total) < 0.000001 ? "-" : (amount / total * 100) is > 0 and < 0.1 ? "<0.1%" : (amount / total * 100).ToString("N1", CultureInfo.CurrentCulture) + "%";
}
