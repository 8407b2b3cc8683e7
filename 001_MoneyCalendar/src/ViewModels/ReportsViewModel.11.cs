using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // --- Expense report state ---

    [ObservableProperty]
    private string expenseChangeCaption = "vs prior period";

    /// <summary>
    /// Gray is the neutral colour shown before any change has been computed.
    /// </summary>
    [ObservableProperty]
    private Brush expenseChangeBrush = Brushes.Gray;

    [ObservableProperty]
    private string expenseTrendTitle = "Month‑over‑Month Expenses";

    /// <summary>
    /// The dash placeholder stays until a category amount is assigned.
    /// </summary>
    [ObservableProperty]
    private string expenseSelectedAmountText = "—";

    [ObservableProperty]
    private string expenseSelectedShareText = string.Empty;

    [ObservableProperty]
    private string expenseSelectedDetailLabel = "Select a segment";

    [ObservableProperty]
    private string expenseSelectedDetailText = "Hover or click any category to see details.";

    [ObservableProperty]
    private string expenseSelectedChangeText = "vs prior period: —";

    [ObservableProperty]
    private string expenseTransactionsTitle = "Recent Transactions";

    [ObservableProperty]
    private string expenseViewAllText = string.Empty;

    [ObservableProperty]
    private bool expenseShowingAllTransactions;

    [ObservableProperty]
    private string expenseMissingRatesText = string.Empty;

    [ObservableProperty]
    private bool expenseHasMissingRates;

    [ObservableProperty]
    private bool expenseHasData;

    [ObservableProperty]
    private OxyPlot.PlotModel expenseTrendModel;

    /// <summary>
    /// Null means no category row is selected, so the detail texts keep their prompt defaults.
    /// </summary>
    [ObservableProperty]
    private ExpenseCategoryRow? selectedExpenseCategoryRow;

    // --- Cash Flow Forecast state ---

    [ObservableProperty]
    private OxyPlot.PlotModel forecastModel;

    [ObservableProperty]
    private ForecastHorizonKind selectedForecastHorizon = ForecastHorizonKind.ThirtyDays;

    [ObservableProperty]
    private ForecastEventFilterKind selectedForecastEventFilter = ForecastEventFilterKind.AllEvents;

    /// <summary>
    /// Evaluated once, in local time, when the view model is constructed, so the default end date
    /// does not move while the screen stays open. AddMonths clamps to the last valid day, so 31
    /// August becomes 28 or 29 February.
    /// </summary>
    [ObservableProperty]
    private DateTime forecastCustomEnd = DateTime.Now.AddMonths(6);

    [ObservableProperty]
    private bool forecastIncludeOverdue = true;

    [ObservableProperty]
    private bool forecastIncludeRecurring = true;

    /// <summary>
    /// Every "Loading..." text stays visible until the forecast values replace it.
    /// </summary>
    [ObservableProperty]
    private string forecastAccountsText = "Loading...";

    [ObservableProperty]
    private string forecastCurrentBalanceText = "Loading...";

    [ObservableProperty]
    private string forecastProjectedBalanceText = "Loading...";

    [ObservableProperty]
    private string forecastProjectedCaption = "Projected balance after all bills/income/transfers through the selected period end date.";

    [ObservableProperty]
    private string forecastLowestBalanceText = "Loading...";

    [ObservableProperty]
    private string forecastLowestBalanceDateText = "Loading...";

    [ObservableProperty]
    private string forecastRiskTitle = "Risk";

    /// <summary>
    /// Empty until a risk result is assigned, so only the title shows at first.
    /// </summary>
    [ObservableProperty]
    private string forecastRiskValueText = "";

    [ObservableProperty]
    private string forecastRiskCaption = "";

    /// <summary>
    /// Starts neutral, like the expense change brush.
    /// </summary>
    [ObservableProperty]
    private Brush forecastRiskBrush = Brushes.Gray;
}
