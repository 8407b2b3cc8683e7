/*
 * Builds the accounts report for one period. It derives a date range from the selected period kind
 * and the main view model's year and month, or from the custom dates. It gathers the real
 * transactions in that range and, unless OnlyReal is set, also the virtual recurring ones. From
 * these it works out each account's opening balance, income, expense, transfers and closing
 * balance. Totals are converted into the report currency, and any currency without a rate is
 * collected. The selected row then drives RecomputeAccountDetails, which reads the range stored by
 * RecomputeAccountsReport, so the report must be computed before its details.
 */
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels
{
    public partial class ReportsViewModel : ObservableObject
    {
        [ObservableProperty] private AccountsReportPeriodKind selectedAccountsPeriodKind;
        [ObservableProperty] private AccountsTransactionFilterKind selectedAccountsTransactionFilter;
        [ObservableProperty] private AccountReportRow? selectedAccountReportRow;
        [ObservableProperty] private bool accountsHasMissingRates;
        [ObservableProperty] private bool accountsHasRows;
        /// <summary>
        /// Set only by RecomputeAccountsReport and read again by RecomputeAccountDetails, so the
        /// details always use the range of the last full recompute.
        /// </summary>
        private DateOnly _accountsRangeStart;
        private DateOnly _accountsRangeEnd;
        [ObservableProperty] private CashFlowGrouping selectedCashFlowGrouping;
        [ObservableProperty] private bool cashFlowCumulative;
        [ObservableProperty] private bool cashFlowHasMessage;
        [ObservableProperty] private bool cashFlowHasData;
        [ObservableProperty] private bool cashFlowShowingAllTransactions;
        [ObservableProperty] private CashFlowTransactionFilter selectedCashFlowTransactionFilter;
        [ObservableProperty] private CashFlowIntervalRow? selectedCashFlowInterval;
        private readonly MainViewModel _main;
        [ObservableProperty] private ReportType selectedReport;
        [ObservableProperty] private bool onlyReal;
        [ObservableProperty] private bool isReportGenerating;
        private int _reportGenerationVersion;
        [ObservableProperty] private OverviewAmountTone overviewStartBalanceTone;
        [ObservableProperty] private OverviewAmountTone overviewIncomeTone;
        [ObservableProperty] private OverviewAmountTone overviewExpenseTone;
        [ObservableProperty] private OverviewAmountTone overviewNetTone;
        [ObservableProperty] private OverviewAmountTone overviewEndBalanceTone;
        [ObservableProperty] private ExpenseReportPeriodKind selectedExpensePeriodKind;
        [ObservableProperty] private bool expenseShowingAllTransactions;
        [ObservableProperty] private bool expenseHasMissingRates;
        [ObservableProperty] private bool expenseHasData;
        [ObservableProperty] private ExpenseCategoryRow? selectedExpenseCategoryRow;
        private bool _settingReportCurrency;
        private DateOnly _expenseRangeStart;
        private DateOnly _expenseRangeEnd;
        [ObservableProperty] private ForecastHorizonKind selectedForecastHorizon;
        [ObservableProperty] private ForecastEventFilterKind selectedForecastEventFilter;
        [ObservableProperty] private bool forecastHasMessage;
        [ObservableProperty] private bool forecastShowingAllEvents;
        [ObservableProperty] private bool accountsShowingAllTransactions;

        // MARK: - Accounts report commands

        [RelayCommand]
        private void PreviousAccountsPeriod() => ShiftAccountsPeriod(-1);
        [RelayCommand]
        private void NextAccountsPeriod() => ShiftAccountsPeriod(1);
        [RelayCommand]
        private void ToggleAllAccountTransactions()
        {
            // Only flips the flag and republishes the cached list from the last details pass; it
            // does not query transactions again.
            AccountsShowingAllTransactions = !AccountsShowingAllTransactions;
            PublishAccountTransactions();
        }
        [RelayCommand]
        private void TodayAccountsPeriod()
        {
            // Changes only the custom dates, to the month ending today; the period kind and the
            // main year and month stay as they are.
            AccountsCustomStart = DateTime.Today.AddMonths(-1);
            AccountsCustomEnd = DateTime.Today;
        }

        /// <summary>
        /// direction is -1 or 1. A custom range moves by its own length in days: 1–10 March is 10
        /// days, so Next gives 11–20 March. Math.Max keeps the step at least one day if the end
        /// comes before the start.
        /// </summary>
        private void ShiftAccountsPeriod(int direction)
        {
            if (SelectedAccountsPeriodKind == AccountsReportPeriodKind.Custom)
            {
                var days = Math.Max(1, (AccountsCustomEnd.Date - AccountsCustomStart.Date).Days + 1);
                AccountsCustomStart = AccountsCustomStart.AddDays(direction * days);
                AccountsCustomEnd = AccountsCustomEnd.AddDays(direction * days);
                return;
            }
            // Quarter and Year move by whole quarters or years of months; Month and any other kind
            // move by one month.
            int step = SelectedAccountsPeriodKind switch
            {
                AccountsReportPeriodKind.Quarter => 3,
                AccountsReportPeriodKind.Year => 12,
                _ => 1
            };
            // Moved as a date, so the main month never leaves 1–12 on the way: February shifted
            // back by a quarter gives November of the previous year.
            var next = new DateTime(_main.Year, _main.Month, 1).AddMonths(direction * step);
            // The range itself is not changed here; AccountsRange rebuilds it later from these
            // main fields.
            _main.Year = next.Year;
            _main.Month = next.Month;
        }

        private void RecomputeAccountsReport()
        {
            // Without Pro the method returns before touching anything, so the rows and texts from
            // any earlier run stay as they were.
            if (!IsPro) return;
            (_accountsRangeStart, _accountsRangeEnd) = AccountsRange();
            AccountsPeriodText = $"{_accountsRangeStart:d} – {_accountsRangeEnd:d}";
            var selectedIds = _main.SelectedAccountIds;
            // A null selection means every account; otherwise only accounts whose id is in the set
            // are used.
            var accounts = DataCenter.Shared.Accounts.Where(a => selectedIds == null || selectedIds.Contains(a.Id)).ToList();
            AccountsSelectionText = selectedIds == null ? Money_Calendar.Properties.Resources.Text_AllAccounts : string.Format(Money_Calendar.Properties.Resources.Text_AccountsCount, accounts.Count);
            var transactions = AccountRangeTransactions(_accountsRangeStart, _accountsRangeEnd);
            // The opening balance is the stored balance on the day before the range starts, so
            // transactions on the first day count as movement, not opening.
            var openingDate = _accountsRangeStart.AddDays(-1);
            long? oldSelection = SelectedAccountReportRow?.AccountId;
            var rows = new List<AccountReportRow>();
            var missing = new HashSet<string>();
            double openingTotal = 0, closingTotal = 0, incomeTotal = 0, expenseTotal = 0;
            foreach (var account in accounts)
            {
                double opening = AmountsStore.Shared.Balance(account.Id, openingDate);
                double income = 0, expense = 0, incomingTransfers = 0, outgoingTransfers = 0;
                // Every account scans the whole transaction list, so the cost grows with accounts
                // times transactions.
                foreach (var transaction in transactions)
                {
                    if (transaction.Type == TransactionType.Income && transaction.AccountId == account.Id) income += transaction.Amount;
                    else if (transaction.Type == TransactionType.Expense && transaction.AccountId == account.Id) expense += transaction.Amount;
                    else if (transaction.Type == TransactionType.Transfer)
                    {
                        if (transaction.AccountId == account.Id) outgoingTransfers += transaction.Amount;
                        // Outgoing transfers use Amount and incoming ones use AmountTo, so each
                        // side is counted in its own account's currency. A transfer from an
                        // account to itself adds to both sums.
                        if (transaction.AccountToId == account.Id) incomingTransfers += transaction.AmountTo;
                    }
                }
                // Example: opening 100, income 50, expense 30, incoming 20, outgoing 10 gives a
                // closing balance of 130, a net change of 30 and a percent text of 30.0%.
                double closing = opening + income - expense + incomingTransfers - outgoingTransfers;
                double net = closing - opening;
                // A near-zero opening balance shows "-" so the percent never divides by zero.
                string percent = Math.Abs(opening) < 0.0000001 ? "-" : $"{net / Math.Abs(opening):P1}";
                rows.Add(new AccountReportRow(account.Id, account.Name, account.CurrencyCode, CurrencyFormat.Format(opening, account.CurrencyCode), CurrencyFormat.Format(income, account.CurrencyCode), CurrencyFormat.Format(expense, account.CurrencyCode), CurrencyFormat.Format(incomingTransfers, account.CurrencyCode), CurrencyFormat.Format(outgoingTransfers, account.CurrencyCode), CurrencyFormat.Format(closing, account.CurrencyCode), CurrencyFormat.Format(net, account.CurrencyCode) + " · " + percent, closing, closing < 0));
                // Opening amounts are converted at the opening date; closing, income and expense
                // at the range end. Each failed conversion is left out of the total and its codes
                // are recorded.
                AddConverted(opening, account.CurrencyCode, openingDate, ref openingTotal, missing);
                AddConverted(closing, account.CurrencyCode, _accountsRangeEnd, ref closingTotal, missing);
                AddConverted(income, account.CurrencyCode, _accountsRangeEnd, ref incomeTotal, missing);
                AddConverted(expense, account.CurrencyCode, _accountsRangeEnd, ref expenseTotal, missing);
            }
            AccountReportRows.Clear();
            // Rows are sorted by absolute closing value, so a large overdraft ranks next to a
            // large positive balance.
            foreach (var row in rows.OrderByDescending(x => Math.Abs(x.ClosingValue))) AccountReportRows.Add(row);
            AccountsHasRows = AccountReportRows.Count > 0;
            AccountsOpeningText = CurrencyFormat.Format(openingTotal, SelectedReportCurrencyCode); AccountsClosingText = CurrencyFormat.Format(closingTotal, SelectedReportCurrencyCode); AccountsNetChangeText = string.Format(Money_Calendar.Properties.Resources.Text_NetChangeValue, CurrencyFormat.Format(closingTotal - openingTotal, SelectedReportCurrencyCode)); AccountsIncomeText = CurrencyFormat.Format(incomeTotal, SelectedReportCurrencyCode); AccountsExpensesText = CurrencyFormat.Format(expenseTotal, SelectedReportCurrencyCode);
            AccountsHasMissingRates = missing.Count > 0;AccountsMissingRatesText = missing.Count == 0 ? "" : string.Format(Money_Calendar.Properties.Resources.Text_IncompleteTotalsMissingRates, string.Join(", ", missing));
            // The previous selection is kept by account id across recomputes. If that account is
            // gone, the first row is used; with no rows the selection becomes null.
            SelectedAccountReportRow = AccountReportRows.FirstOrDefault(x => x.AccountId == oldSelection) ?? AccountReportRows.FirstOrDefault();
            RecomputeAccountDetails();
        }

        /// <summary>
        /// Example for Quarter in May: (5 - 1) / 3 * 3 + 1 = 4, so the range is 1 April to 30 June.
        /// Custom dates are swapped if the end comes before the start.
        /// </summary>
        private (DateOnly Start, DateOnly End) AccountsRange()
        {
            if (SelectedAccountsPeriodKind == AccountsReportPeriodKind.Custom)
            {
                var a = DateOnly.FromDateTime(AccountsCustomStart.Date); var b = DateOnly.FromDateTime(AccountsCustomEnd.Date); return a <= b ? (a, b) : (b, a);
            }
            int startMonth = SelectedAccountsPeriodKind == AccountsReportPeriodKind.Quarter ? (_main.Month - 1) / 3 * 3 + 1 : _main.Month;
            var start = SelectedAccountsPeriodKind == AccountsReportPeriodKind.Year ? new DateOnly(_main.Year, 1, 1) : new DateOnly(_main.Year, startMonth, 1);
            int months = SelectedAccountsPeriodKind switch
            {
                AccountsReportPeriodKind.Quarter => 3,
                AccountsReportPeriodKind.Year => 12,
                _ => 1
            };
            // Adding the months and then stepping back one day gives the last day of the final
            // month, including 28 or 29 for February.
            return (start, start.AddMonths(months).AddDays(-1));
        }
        private List<DataTransaction> AccountRangeTransactions(DateOnly start, DateOnly end)
        {
            var actual = TransactionRepository.Transactions(
                CalendarHelper.UnixTimeDayStart(start.Year, start.Month, start.Day),
                CalendarHelper.UnixTimeDayFinish(end.Year, end.Month, end.Day));
            // Recurring occurrences are only added when OnlyReal is off. They are appended to the
            // real transactions, so every caller sees both kinds.
            return OnlyReal ? actual : [.. actual, .. RecurringRepository.VirtualTransactionsRange(DayKey(start), DayKey(end))];
        }
        /// <summary>
        /// A zero amount returns at once, so no rate is looked up and no currency is reported
        /// missing for it.
        /// </summary>
        private void AddConverted(double amount, string source, DateOnly date, ref double total, HashSet<string> missing)
        {
            if (amount == 0) return;
            var converted = ConvertCurrency(amount, source, SelectedReportCurrencyCode, date);
            if (converted is null)
            {
                // Codes are trimmed and upper-cased so that " usd" and "USD" count as one missing
                // entry; the source and target are checked separately.
                var code = source.Trim().ToUpperInvariant();
                var target = SelectedReportCurrencyCode.Trim().ToUpperInvariant();
                if (double.IsNaN(AmountsStore.Shared.Rate(code, date))) missing.Add(code);
                if (double.IsNaN(AmountsStore.Shared.Rate(target, date))) missing.Add(target);
            }
            else total += converted.Value;
        }
        private void RecomputeAccountDetails()
        {
            // With no selected row, the transaction list and chart are cleared and nothing else is
            // computed.
            var row = SelectedAccountReportRow; if (row is null) { AccountReportTransactions.Clear(); AccountsBalanceModel = new PlotModel(); return; }
            // If the account no longer exists, the method returns and leaves the previous chart
            // and summary in place.
            var account = DataCenter.Shared.AccountById(row.AccountId); if (account is null) return;
            // Transfers are included when the account is either side. Sorting by time and then id
            // fixes the order of same-time entries, so the running balances come out the same each
            // time.
            var transactions = AccountRangeTransactions(_accountsRangeStart, _accountsRangeEnd).Where(t => t.AccountId == row.AccountId || (t.Type == TransactionType.Transfer && t.AccountToId == row.AccountId)).OrderBy(t => t.DateTimeUnix).ThenBy(t => t.Id).ToList();
            var running = AmountsStore.Shared.Balance(account.Id, _accountsRangeStart.AddDays(-1)); var opening = running;
            var points = new List<DataPoint>(); var daily = new Dictionary<DateOnly, double>(); var txRows = new List<AccountReportTransactionRow>();
            foreach (var transaction in transactions)
            {
                bool incoming = transaction.Type == TransactionType.Transfer && transaction.AccountToId == account.Id;
                // A transfer from the account to itself both takes the amount out and puts AmountTo
                // back.
                double amount = transaction.Type switch { TransactionType.Income => transaction.Amount, TransactionType.Expense => -transaction.Amount, _ => (incoming ? transaction.AmountTo : 0) - (transaction.AccountId == account.Id ? transaction.Amount : 0) };
                // daily keeps the running balance after the last transaction of each date, because
                // later transactions on the same day overwrite it.
                running += amount; var date = TransactionDate(transaction); daily[date] = running;
                var first = transaction.Items.FirstOrDefault();
                // The category comes from the first item only. A transaction with no items is
                // labelled as a transfer, and an unknown category id shows "-".
                var category = first is null ? Money_Calendar.Properties.Resources.Option_Transfer : DataCenter.Shared.CategoryById(first.CategoryId)?.Name ?? "-";
                txRows.Add(new AccountReportTransactionRow(transaction, date.ToString("d"), string.IsNullOrWhiteSpace(transaction.Title) ? transaction.Payee : transaction.Title, category, transaction.Type.ToString(), CurrencyFormat.Format(amount, account.CurrencyCode), CurrencyFormat.Format(running, account.CurrencyCode)));
            }
            var current = opening;
            // One point per day of the range, each carrying the last known balance forward. Days
            // before the first transaction show the opening balance; for example, a 10-day range
            // with one transaction on day 4 gives three opening points and then seven at the new
            // balance.
            for (var d = _accountsRangeStart; d <= _accountsRangeEnd; d = d.AddDays(1)) { if (daily.TryGetValue(d, out var v)) current = v; points.Add(DateTimeAxis.CreateDataPoint(d.ToDateTime(TimeOnly.MinValue), current)); }
            var model = new PlotModel { PlotMargins = new OxyThickness(48, 8, 12, 32) };
            model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "d MMM", IntervalType = DateTimeIntervalType.Auto });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, ExtraGridlines = [0], ExtraGridlineStyle = LineStyle.Dash });
            var line = new CaptionLineSeries { Color = OxyColor.Parse("#1677FF"), StrokeThickness = 2, MarkerType = MarkerType.Circle, MarkerSize = 2,
                DescribePoint = point => $"{DateTimeAxis.ToDateTime(point.X, TimeSpan.FromDays(1)):D}{Environment.NewLine}{Money_Calendar.Properties.Resources.Header_Balance}: {CurrencyFormat.Format(point.Y, account.CurrencyCode)}" };
            line.Points.AddRange(points); model.Series.Add(line);
            AccountsBalanceModel = model; AccountsChartTitle = string.Format(Money_Calendar.Properties.Resources.Text_AccountBalanceChartOf, account.Name); AccountsTransactionsTitle = string.Format(Money_Calendar.Properties.Resources.Text_TransactionsIn, account.Name);
            // The rows are cached newest first for PublishAccountTransactions, which the toggle
            // command also calls without recomputing.
            _allAccountReportTransactions = txRows.OrderByDescending(x => x.Transaction.DateTimeUnix).ThenByDescending(x => x.Transaction.Id).ToList();
            // The range always has at least one day, so points is not empty;
            // DefaultIfEmpty(opening) only guards Min and Max.
            AccountsSummaryCurrency = account.CurrencyCode; var values = points.Select(p => p.Y).DefaultIfEmpty(opening).ToList();
            AccountsSummaryLowest = CurrencyFormat.Format(values.Min(), account.CurrencyCode); AccountsSummaryHighest = CurrencyFormat.Format(values.Max(), account.CurrencyCode);
            // When the range has no income or no expense, the largest value shows as zero instead
            // of throwing.
            AccountsSummaryLargestIncome = CurrencyFormat.Format(transactions.Where(t => t.Type == TransactionType.Income).Select(t => t.Amount).DefaultIfEmpty(0).Max(), account.CurrencyCode);
            AccountsSummaryLargestExpense = CurrencyFormat.Format(transactions.Where(t => t.Type == TransactionType.Expense).Select(t => t.Amount).DefaultIfEmpty(0).Max(), account.CurrencyCode);
            // Net transfers count incoming amounts as positive in the target currency and outgoing
            // amounts as negative; a transfer to the same account counts both.
            AccountsSummaryTransactions = transactions.Count.ToString(); AccountsSummaryNetTransfers = CurrencyFormat.Format(transactions.Where(t => t.Type == TransactionType.Transfer).Sum(t => (t.AccountToId == account.Id ? t.AmountTo : 0) - (t.AccountId == account.Id ? t.Amount : 0)), account.CurrencyCode);
            PublishAccountTransactions();
        }
    }
}
