using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Money_Calendar.Models;
using Money_Calendar.Services;
using FluentIcons.Common;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Nullable because no cash-flow interval is selected until the user picks a row.
    /// </summary>
    [ObservableProperty]
    private CashFlowIntervalRow? selectedCashFlowInterval;

    /// <summary>
    /// The null! initializer only silences the nullable warning. The generated property stays null
    /// until something assigns a PlotModel, so readers must not assume a chart exists yet.
    /// </summary>
    [ObservableProperty]
    private PlotModel cashFlowModel = null!;

    [ObservableProperty]
    private ReportType selectedReport = ReportType.Expense;

    [ObservableProperty]
    private bool onlyReal;

    [ObservableProperty]
    private bool isReportGenerating;

    [ObservableProperty]
    private OverviewPeriodOption selectedOverviewPeriod = null!;

    [ObservableProperty]
    private string overviewPeriodText = string.Empty;

    [ObservableProperty]
    private string overviewStartBalanceText = string.Empty;

    [ObservableProperty]
    private string overviewIncomeText = string.Empty;

    [ObservableProperty]
    private string overviewExpenseText = string.Empty;

    [ObservableProperty]
    private string overviewNetText = string.Empty;

    [ObservableProperty]
    private string overviewEndBalanceText = string.Empty;

    [ObservableProperty]
    private string overviewExpenseTotalText = string.Empty;

    [ObservableProperty]
    private string overviewFlowTitle = string.Empty;

    [ObservableProperty]
    private OverviewAmountTone overviewStartBalanceTone = OverviewAmountTone.Neutral;

    /// <summary>
    /// Income and expense start with fixed positive and negative tones, while balances and net
    /// start neutral.
    /// </summary>
    [ObservableProperty]
    private OverviewAmountTone overviewIncomeTone = OverviewAmountTone.Positive;

    [ObservableProperty]
    private OverviewAmountTone overviewExpenseTone = OverviewAmountTone.Negative;

    [ObservableProperty]
    private OverviewAmountTone overviewNetTone = OverviewAmountTone.Neutral;

    [ObservableProperty]
    private OverviewAmountTone overviewEndBalanceTone = OverviewAmountTone.Neutral;

    [ObservableProperty]
    private PlotModel overviewPieModel = null!;

    [ObservableProperty]
    private PlotModel overviewFlowModel = null!;

    [ObservableProperty]
    private PlotModel categoryPieModel = null!;

    [ObservableProperty]
    private string categoryBreakdownTotalText = string.Empty;

    [ObservableProperty]
    private ExpenseReportPeriodKind selectedExpensePeriodKind = ExpenseReportPeriodKind.Monthly;

    /// <summary>
    /// Starting 29 days back gives a 30-day range that includes today at both ends, e.g. a range
    /// ending on the 30th starts on the 1st.
    /// </summary>
    [ObservableProperty]
    private DateTime expenseCustomStart = DateTime.Today.AddDays(-29);

    /// <summary>
    /// Read from DateTime.Today when the view model is created, so a window left open past midnight
    /// keeps the earlier date until this is set again.
    /// </summary>
    [ObservableProperty]
    private DateTime expenseCustomEnd = DateTime.Today;

    /// <summary>
    /// Summary texts are formatted in this currency. It starts as HKD until the user picks another.
    /// </summary>
    [ObservableProperty]
    private string selectedReportCurrencyCode = "HKD";

    [ObservableProperty]
    private string expensePeriodText = string.Empty;

    [ObservableProperty]
    private string expenseAccountsText = string.Empty;

    [ObservableProperty]
    private string expenseTotalText = string.Empty;

    [ObservableProperty]
    private string expenseDailyAverageText = string.Empty;

    [ObservableProperty]
    private string expenseLargestCategoryText = string.Empty;

    [ObservableProperty]
    private string expenseChangeText = string.Empty;
}
