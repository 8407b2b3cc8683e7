/*
 * Holds the bindable state for a screen of several reports: a region each for category breakdown,
 * expenses, cash flow, overview, accounts and forecast, made of observable text, brush,
 * chart-model and collection fields, many of which start as "-" or empty until a recomputation
 * fills them. The constructor keeps the main view model, listens to its property changes, seeds
 * the report currency from the base currency and then calls RecomputeAll.
 * PublishCashFlowTransactions turns the cached cash-flow transactions into rows for the selected
 * interval. Small static helpers format percentage changes, signed money and interval labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Money_Calendar.Converters;
using Money_Calendar.Data;
using Money_Calendar.Models;
using Money_Calendar.Properties;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    public MainViewModel Main => _main;
    public bool IsPro => _main.IsPro;
    /// <summary>
    /// Overview is the only report that stays unlocked without Pro; every other selection is locked
    /// until IsPro is true.
    /// </summary>
    public bool IsSelectedReportLocked => SelectedReport != ReportType.Overview && !IsPro;
    /// <summary>
    /// Both category reports share one layout, and the IsIncomeCategoryReport switches below pick
    /// the title, total label, empty text and accent brush; any report that is not IncomeByCategory
    /// gets the expense wording.
    /// </summary>
    public bool IsDetailedCategoryReport =>
        SelectedReport is ReportType.ExpensesByCategory or ReportType.IncomeByCategory;
    public bool IsIncomeCategoryReport => SelectedReport == ReportType.IncomeByCategory;
    public string CategoryReportTitle => IsIncomeCategoryReport
        ? Resources.Label_IncomeByCategory
        : Resources.Label_ExpensesByCategory;
    public string CategoryReportTotalLabel => IsIncomeCategoryReport
        ? Resources.Title_TotalIncome
        : Resources.Title_TotalExpenses;
    public string CategoryReportEmptyText => IsIncomeCategoryReport
        ? Resources.Text_NoIncomeForPeriod
        : Resources.Text_NoExpensesForPeriod;
    public Brush CategoryReportAccentBrush => IsIncomeCategoryReport
        ? AppColors.Income
        : AppColors.Expense;
    /// <summary>
    /// Read from the shared data center on every access rather than held in a field.
    /// </summary>
    public IReadOnlyList<DataCurrency> ReportCurrencies => DataCenter.Shared.Currencies;

    /// <summary>
    /// Recomputed from the main view model's year and month on every read, so a binding only shows
    /// a new value when a change notification for MonthTitle is raised.
    /// </summary>
    public string MonthTitle => CalendarHelper.MonthName(_main.Year, _main.Month);

    #region Category breakdown

    /// <summary>
    /// The generated CategoryPieModel property raises change notification only when a new model
    /// instance is assigned, not when the existing model is changed in place.
    /// </summary>
    [ObservableProperty] private PlotModel _categoryPieModel = new();

    public ObservableCollection<CategoryStatEntry> CategoryBreakdownList { get; } = [];

    [ObservableProperty] private string _categoryBreakdownTotalText = "";

    #endregion

    #region Expense report

    /// <summary>
    /// Lists every defined value of the enum for the period picker, fixed when the view model is
    /// constructed.
    /// </summary>
    public IReadOnlyList<ExpenseReportPeriodKind> ExpensePeriodKinds { get; } =
        Enum.GetValues<ExpenseReportPeriodKind>();

    /// <summary>
    /// The default custom range covers the month ending today, with today taken at construction
    /// time.
    /// </summary>
    [ObservableProperty] private DateTime _expenseCustomStart = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _expenseCustomEnd = DateTime.Today;
    /// <summary>
    /// Empty or whitespace means the base currency; PublishCashFlowTransactions applies that
    /// fallback, and the constructor sets the base currency here before the first recomputation.
    /// </summary>
    [ObservableProperty] private string _selectedReportCurrencyCode = "";
    [ObservableProperty] private string _expensePeriodText = "";
    [ObservableProperty] private string _expenseAccountsText = Resources.Text_AllAccounts;
    [ObservableProperty] private string _expenseTotalText = "";
    [ObservableProperty] private string _expenseDailyAverageText = "";
    [ObservableProperty] private string _expenseLargestCategoryText = "-";
    [ObservableProperty] private string _expenseChangeText = "-";
    [ObservableProperty] private string _expenseChangeCaption = Resources.Text_VsPreviousPeriod;
    [ObservableProperty] private Brush _expenseChangeBrush = AppColors.Secondary;
    [ObservableProperty] private string _expenseTrendTitle = Resources.Text_CategoryTrend;
    [ObservableProperty] private string _expenseSelectedAmountText = "-";
    [ObservableProperty] private string _expenseSelectedShareText = "-";
    [ObservableProperty] private string _expenseSelectedDetailLabel = Resources.Label_LargestSubcategory;
    [ObservableProperty] private string _expenseSelectedDetailText = "-";
    [ObservableProperty] private string _expenseSelectedChangeText = "-";
    [ObservableProperty] private string _expenseTransactionsTitle = Resources.Title_Transactions;
    [ObservableProperty] private string _expenseViewAllText = "";
    [ObservableProperty] private string _expenseMissingRatesText = "";
    [ObservableProperty] private PlotModel _expenseTrendModel = new();

    public ObservableCollection<ExpenseCategoryRow> ExpenseCategoryRows { get; } = [];
    public ObservableCollection<ExpenseTransactionEntry> ExpenseRecentTransactions { get; } = [];
    /// <summary>
    /// Ids of expanded categories in the expense table; as a set, adding the same id twice still
    /// leaves one entry.
    /// </summary>
    private readonly HashSet<long> _expandedExpenseCategories = [];
    /// <summary>
    /// Expense lines for the current and previous periods, kept between recomputations alongside
    /// the transaction entries below.
    /// </summary>
    private List<ExpenseLine> _expenseCurrentLines = [];
    private List<ExpenseLine> _expensePreviousLines = [];
    private List<ExpenseTransactionEntry> _expenseTransactionEntries = [];

    #endregion

    #region Cash Flow report

    public IReadOnlyList<CashFlowPeriodKind> CashFlowPeriodKinds { get; } =
        Enum.GetValues<CashFlowPeriodKind>();

    public IReadOnlyList<CashFlowGrouping> CashFlowGroupings { get; } =
        Enum.GetValues<CashFlowGrouping>();

    public IReadOnlyList<CashFlowTransactionFilter> CashFlowTransactionFilters { get; } =
        Enum.GetValues<CashFlowTransactionFilter>();

    /// <summary>
    /// Cash flow opens on the Year period, and the custom range defaults to the start of the
    /// current year through today.
    /// </summary>
    [ObservableProperty] private CashFlowPeriodKind _selectedCashFlowPeriodKind = CashFlowPeriodKind.Year;
    [ObservableProperty] private DateTime _cashFlowCustomStart = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _cashFlowCustomEnd = DateTime.Today;
    /// <summary>
    /// Comparison with the previous period is on by default.
    /// </summary>
    [ObservableProperty] private bool _cashFlowComparePrevious = true;
    [ObservableProperty] private string _cashFlowPeriodText = "";
    [ObservableProperty] private string _cashFlowAccountsText = Resources.Text_AllAccounts;
    [ObservableProperty] private string _cashFlowTotalIncomeText = "-";
    [ObservableProperty] private string _cashFlowTotalExpensesText = "-";
    [ObservableProperty] private string _cashFlowNetText = "-";
    [ObservableProperty] private string _cashFlowAverageText = "-";
    [ObservableProperty] private string _cashFlowAverageCaption = "";
    [ObservableProperty] private string _cashFlowIncomeChangeText = "";
    [ObservableProperty] private string _cashFlowExpensesChangeText = "";
    [ObservableProperty] private string _cashFlowNetChangeText = "";
    [ObservableProperty] private string _cashFlowExpenseRatioText = "-";
    [ObservableProperty] private Brush _cashFlowNetBrush = AppColors.Transfer;
    [ObservableProperty] private string _cashFlowMessage = "";
    [ObservableProperty] private string _cashFlowBestText = "-";
    [ObservableProperty] private string _cashFlowWorstText = "-";
    [ObservableProperty] private string _cashFlowSelectedTitle = Resources.Title_IntervalSummary;
    [ObservableProperty] private string _cashFlowSelectedIncomeText = "-";
    [ObservableProperty] private string _cashFlowSelectedExpensesText = "-";
    [ObservableProperty] private string _cashFlowSelectedNetText = "-";
    [ObservableProperty] private string _cashFlowSelectedTransfersText = "-";
    [ObservableProperty] private string _cashFlowSelectedOperationsText = "0";
    [ObservableProperty] private string _cashFlowViewAllText = "";
    [ObservableProperty] private PlotModel _cashFlowModel = new();

    public ObservableCollection<CashFlowIntervalRow> CashFlowIntervals { get; } = [];
    public ObservableCollection<CashFlowTransactionRow> CashFlowTransactions { get; } = [];
    /// <summary>
    /// Raw transactions for the whole cash-flow period; PublishCashFlowTransactions only filters
    /// this list, so it must be filled before rows are published.
    /// </summary>
    private List<DataTransaction> _cashFlowPeriodTransactions = [];

    /// <summary>
    /// Rebuilds CashFlowTransactions for the selected interval and type filter, newest first,
    /// showing five rows unless the show-all flag is set, and updates the view-all text to match.
    /// </summary>
    private void PublishCashFlowTransactions()
    {
        var interval = SelectedCashFlowInterval;
        // With no interval selected, the existing rows and view-all text are left as they were.
        if (interval == null) return;

        // An empty report currency falls back to the base currency setting.
        var displayCurrency = string.IsNullOrWhiteSpace(SelectedReportCurrencyCode)
            ? DataSettings.Shared.BaseCurrencyCode
            : SelectedReportCurrencyCode;
        // Both interval ends are inclusive, so a transaction dated on interval.End is kept. The
        // filter's default arm passes every type, and rows are ordered by DateTimeUnix, newest
        // first.
        var matches = _cashFlowPeriodTransactions
            .Where(t => TransactionDate(t) >= interval.Start && TransactionDate(t) <= interval.End)
            .Where(t => SelectedCashFlowTransactionFilter switch
            {
                CashFlowTransactionFilter.Income => t.Type == TransactionType.Income,
                CashFlowTransactionFilter.Expenses => t.Type == TransactionType.Expense,
                CashFlowTransactionFilter.Transfers => t.Type == TransactionType.Transfer,
                _ => true
            })
            .OrderByDescending(t => t.DateTimeUnix)
            .ToList();
        // The collection is cleared and refilled instead of diffed; Take(5) limits the rows unless
        // all are shown, while matches.Count below still counts every match.
        CashFlowTransactions.Clear();
        foreach (var transaction in CashFlowShowingAllTransactions ? matches : matches.Take(5))
        {
            var account = DataCenter.Shared.AccountById(transaction.AccountId);
            // The category comes from the first item only; a transaction with no items gets id 0,
            // and a failed lookup shows "-". Transfers always show the transfer label.
            var categoryId = transaction.Items.FirstOrDefault()?.CategoryId ?? 0;
            var category = transaction.Type == TransactionType.Transfer
                ? Resources.Option_Transfer
                : DataCenter.Shared.CategoryById(categoryId)?.Name ?? "-";
            // Without a known account there is no source currency, so the converted column shows
            // the incomplete status; a null result from ConvertCurrency shows the same.
            var convertedAmount = account == null
                ? null
                : ConvertCurrency(transaction.Amount, account.CurrencyCode, displayCurrency, TransactionDate(transaction));
            // Only income is positive: an expense or transfer of 25 is shown as -25, in both the
            // original and the converted column.
            var signedOriginal = transaction.Type == TransactionType.Income ? transaction.Amount : -transaction.Amount;
            CashFlowTransactions.Add(new CashFlowTransactionRow(
                transaction,
                TransactionDate(transaction).ToString("d", CultureInfo.CurrentCulture),
                string.IsNullOrWhiteSpace(transaction.Title) ? Resources.Text_UntitledTransaction : transaction.Title,
                category, account?.Name ?? Resources.Text_UnknownAccount, transaction.Type.ToString(),
                CurrencyFormat.FormatSigned(signedOriginal, account?.CurrencyCode ?? displayCurrency),
                convertedAmount == null
                    ? Resources.Status_Incomplete
                    : CurrencyFormat.FormatSigned(
                        transaction.Type == TransactionType.Income ? convertedAmount.Value : -convertedAmount.Value,
                        displayCurrency),
                transaction.Type == TransactionType.Income ? AppColors.Income
                : transaction.Type == TransactionType.Expense ? AppColors.Expense : AppColors.Transfer));
        }

        // With more than five matches the text becomes a toggle, "show first" while all are shown
        // and otherwise the view-all label with the count, e.g. 12. With five or fewer it is only
        // the count.
        CashFlowViewAllText = matches.Count > 5
            ? CashFlowShowingAllTransactions
                ? Resources.Button_ShowFirstTransactions
                : string.Format(Resources.Button_ViewAllTransactions, matches.Count)
            : string.Format(Resources.Text_TransactionCount, matches.Count);
    }
    #endregion

    #region Overview report

    /// <summary>
    /// Change is measured against the size of the previous value, so the sign follows the direction
    /// of movement: 150 vs 100 gives +50, and -50 vs -100 also gives +50. A previous value within
    /// 1e-7 of zero gives null rather than dividing by it.
    /// </summary>
    private static double? PercentChange(double current, double previous)
        => Math.Abs(previous) < 0.0000001 ? null : (current - previous) / Math.Abs(previous) * 100;

    /// <summary>
    /// The three format sections mark a positive value with +, a negative one with -, and a zero as
    /// 0.0. For example, 12.345 becomes "+12.3%" and null becomes "-".
    /// </summary>
    private static string FormatChange(double? value)
        => value == null ? "-" : $"{value.Value:+0.0;-0.0;0.0}%";

    private static string SignedMoney(double value, string currency)
        => CurrencyFormat.FormatSigned(value, currency);

    /// <summary>
    /// Short axis labels: a day shows the start, a week shows start–end joined by an en dash, a
    /// month shows its abbreviated name, and Yearly or any other grouping shows the year.
    /// </summary>
    private static string CashFlowRangeLabel(DateOnly start, DateOnly end, CashFlowGrouping grouping)
        => grouping switch
        {
            CashFlowGrouping.Daily => start.ToString("d MMM", CultureInfo.CurrentCulture),
            CashFlowGrouping.Weekly => start.ToString("d MMM", CultureInfo.CurrentCulture) + "–" + end.ToString("d MMM", CultureInfo.CurrentCulture),
            CashFlowGrouping.Monthly => start.ToString("MMM", CultureInfo.CurrentCulture),
            _ => start.Year.ToString(CultureInfo.CurrentCulture)
        };

    /// <summary>
    /// Longer labels with full date formats, used where the short axis label would be ambiguous,
    /// for example a month name together with its year.
    /// </summary>
    private static string CashFlowTrackerLabel(DateOnly start, DateOnly end, CashFlowGrouping grouping)
        => grouping switch
        {
            CashFlowGrouping.Daily => start.ToString("D", CultureInfo.CurrentCulture),
            CashFlowGrouping.Weekly => start.ToString("d", CultureInfo.CurrentCulture) + " – " + end.ToString("d", CultureInfo.CurrentCulture),
            CashFlowGrouping.Monthly => start.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            _ => start.Year.ToString(CultureInfo.CurrentCulture)
        };

    /// <summary>
    /// Monthly snaps to the first day of the month and Yearly to the first of January; Daily and
    /// Weekly return the date unchanged.
    /// </summary>
    private static DateOnly StartOfNaturalInterval(DateOnly date, CashFlowGrouping grouping) => grouping switch
    {
        CashFlowGrouping.Monthly => new DateOnly(date.Year, date.Month, 1),
        CashFlowGrouping.Yearly => new DateOnly(date.Year, 1, 1),
        _ => date
    };

    /// <summary>
    /// The last day of the month is found as the first of the next month minus one day, which
    /// handles 30-day months and February in leap years without a table.
    /// </summary>
    private static DateOnly EndOfNaturalInterval(DateOnly date, CashFlowGrouping grouping) => grouping switch
    {
        CashFlowGrouping.Monthly => new DateOnly(date.Year, date.Month, 1).AddMonths(1).AddDays(-1),
        CashFlowGrouping.Yearly => new DateOnly(date.Year, 12, 31),
        _ => date
    };

    /// <summary>
    /// Overview spans in days: 7, the default option, 60, 90 and 365.
    /// </summary>
    public IReadOnlyList<OverviewPeriodOption> OverviewPeriods { get; } =
    [
        new(Resources.Option_Days7, 7),
        OverviewPeriodOption.Default,
        new(Resources.Option_Days60, 60),
        new(Resources.Option_Days90, 90),
        new(Resources.Option_Year1, 365)
    ];

    /// <summary>
    /// The initial selection is the same Default instance that appears in OverviewPeriods, so it
    /// matches one of the listed items.
    /// </summary>
    [ObservableProperty] private OverviewPeriodOption _selectedOverviewPeriod = OverviewPeriodOption.Default;
    [ObservableProperty] private string _overviewPeriodText = "";
    [ObservableProperty] private string _overviewStartBalanceText = "";
    [ObservableProperty] private string _overviewIncomeText = "";
    [ObservableProperty] private string _overviewExpenseText = "";
    [ObservableProperty] private string _overviewNetText = "";
    [ObservableProperty] private string _overviewEndBalanceText = "";
    [ObservableProperty] private string _overviewExpenseTotalText = "";
    [ObservableProperty] private string _overviewFlowTitle = "";
    [ObservableProperty] private PlotModel _overviewPieModel = new();
    [ObservableProperty] private PlotModel _overviewFlowModel = new();

    public ObservableCollection<OverviewLegendEntry> OverviewExpenseLegend { get; } = [];
    public ObservableCollection<OverviewTransactionEntry> OverviewOverdue { get; } = [];
    public ObservableCollection<OverviewTransactionEntry> OverviewUpcomingIncome { get; } = [];
    public ObservableCollection<OverviewTransactionEntry> OverviewUpcomingExpenses { get; } = [];

    #endregion

    #region Accounts report

    public IReadOnlyList<AccountsReportPeriodKind> AccountsPeriodKinds { get; } =
        Enum.GetValues<AccountsReportPeriodKind>();

    public IReadOnlyList<AccountsTransactionFilterKind> AccountsTransactionFilters { get; } =
        Enum.GetValues<AccountsTransactionFilterKind>();

    /// <summary>
    /// The accounts custom range also defaults to the month ending today.
    /// </summary>
    [ObservableProperty] private DateTime _accountsCustomStart = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _accountsCustomEnd = DateTime.Today;
    [ObservableProperty] private string _accountsPeriodText = "";
    [ObservableProperty] private string _accountsSelectionText = Resources.Text_AllAccounts;
    [ObservableProperty] private string _accountsOpeningText = "-";
    [ObservableProperty] private string _accountsClosingText = "-";
    [ObservableProperty] private string _accountsNetChangeText = "-";
    [ObservableProperty] private string _accountsIncomeText = "-";
    [ObservableProperty] private string _accountsExpensesText = "-";
    [ObservableProperty] private string _accountsSummaryCurrency = "-";
    [ObservableProperty] private string _accountsSummaryLowest = "-";
    [ObservableProperty] private string _accountsSummaryHighest = "-";
    [ObservableProperty] private string _accountsSummaryLargestIncome = "-";
    [ObservableProperty] private string _accountsSummaryLargestExpense = "-";
    [ObservableProperty] private string _accountsSummaryTransactions = "0";
    [ObservableProperty] private string _accountsSummaryNetTransfers = "-";
    [ObservableProperty] private string _accountsChartTitle = Resources.Text_AccountBalanceChart;
    [ObservableProperty] private string _accountsTransactionsTitle = Resources.Title_Transactions;
    [ObservableProperty] private string _accountsViewAllText = "";
    [ObservableProperty] private string _accountsMissingRatesText = "";
    [ObservableProperty] private PlotModel _accountsBalanceModel = new();

    public ObservableCollection<AccountReportRow> AccountReportRows { get; } = [];

    public ObservableCollection<AccountReportTransactionRow> AccountReportTransactions { get; } = [];
    /// <summary>
    /// Holds every transaction row for the period; AccountReportTransactions is the collection the
    /// view binds to.
    /// </summary>
    private List<AccountReportTransactionRow> _allAccountReportTransactions = [];

    #endregion

    /// <summary>
    /// The order matters: the main view model is stored and its events subscribed, then the
    /// currency is seeded, and only then does RecomputeAll run, so the first computation already
    /// sees a report currency.
    /// </summary>
    public ReportsViewModel(MainViewModel main)
    {
        _main = main;
        // Property changes on the main view model reach this one through OnMainPropertyChanged.
        _main.PropertyChanged += OnMainPropertyChanged;
        SelectedReportCurrencyCode = DataSettings.Shared.BaseCurrencyCode;
        RecomputeAll();
    }

    #region Forecast report

    [ObservableProperty] private PlotModel _forecastModel = new();
    /// <summary>
    /// The forecast horizon defaults to one month after today.
    /// </summary>
    [ObservableProperty] private DateTime _forecastCustomEnd = DateTime.Today.AddMonths(1);
    /// <summary>
    /// Overdue and recurring items are included in the forecast by default.
    /// </summary>
    [ObservableProperty] private bool _forecastIncludeOverdue = true;
    [ObservableProperty] private bool _forecastIncludeRecurring = true;
    [ObservableProperty] private string _forecastAccountsText = Resources.Text_AllAccounts;
    [ObservableProperty] private string _forecastCurrentBalanceText = "-";
    [ObservableProperty] private string _forecastProjectedBalanceText = "-";
    [ObservableProperty] private string _forecastProjectedCaption = "";
    [ObservableProperty] private string _forecastLowestBalanceText = "-";
    [ObservableProperty] private string _forecastLowestBalanceDateText = "-";
    [ObservableProperty] private string _forecastRiskTitle = Resources.Title_NetChange;
    [ObservableProperty] private string _forecastRiskValueText = "-";
    [ObservableProperty] private string _forecastRiskCaption = "";
    [ObservableProperty] private Brush _forecastRiskBrush = AppColors.Income;
    [ObservableProperty] private string _forecastMessage = "";
    [ObservableProperty] private string _forecastViewAllText = "";
    public ObservableCollection<ForecastAccountEntry> ForecastAccounts { get; } = [];
    public ObservableCollection<ForecastAlertEntry> ForecastAlerts { get; } = [];
    public ObservableCollection<ForecastEventEntry> ForecastEvents { get; } = [];

    /// <summary>
    /// The full event list; ForecastEvents is the collection the view binds to.
    /// </summary>
    private List<ForecastEventEntry> _allForecastEvents = [];

    #endregion

    #region Helpers

    /// <summary>
    /// Chart colors are read from the shared chart theme on each access.
    /// </summary>
    private static OxyColor[] Palette => ChartTheme.Palette;

    #endregion
}
