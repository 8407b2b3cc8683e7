using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property that raises
    /// change notification, plus partial On...Changed hooks. Views bind to the generated property,
    /// so a rename changes the binding path.
    /// </summary>
    [ObservableProperty]
    private CashFlowPeriodKind selectedCashFlowPeriodKind;

    [ObservableProperty]
    private CashFlowGrouping selectedCashFlowGrouping;

    /// <summary>
    /// With no initializer this starts at DateTime's default, 1 January of year 1, until something
    /// assigns it.
    /// </summary>
    [ObservableProperty]
    private DateTime cashFlowCustomStart;

    [ObservableProperty]
    private DateTime cashFlowCustomEnd;

    [ObservableProperty]
    private bool cashFlowComparePrevious;

    [ObservableProperty]
    private bool cashFlowCumulative;

    /// <summary>
    /// The text fields start as empty strings rather than null, so bound text shows blank before
    /// the first report is built.
    /// </summary>
    [ObservableProperty]
    private string cashFlowPeriodText = string.Empty;

    [ObservableProperty]
    private string cashFlowAccountsText = string.Empty;

    [ObservableProperty]
    private string cashFlowTotalIncomeText = string.Empty;

    [ObservableProperty]
    private string cashFlowTotalExpensesText = string.Empty;

    [ObservableProperty]
    private string cashFlowNetText = string.Empty;

    [ObservableProperty]
    private string cashFlowAverageText = string.Empty;

    [ObservableProperty]
    private string cashFlowAverageCaption = string.Empty;

    [ObservableProperty]
    private string cashFlowIncomeChangeText = string.Empty;

    [ObservableProperty]
    private string cashFlowExpensesChangeText = string.Empty;

    [ObservableProperty]
    private string cashFlowNetChangeText = string.Empty;

    [ObservableProperty]
    private string cashFlowExpenseRatioText = string.Empty;

    /// <summary>
    /// Gray is the starting brush for the net figure until code assigns another.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Brush cashFlowNetBrush = System.Windows.Media.Brushes.Gray;

    [ObservableProperty]
    private string cashFlowMessage = string.Empty;

    /// <summary>
    /// This flag is kept apart from the message text, so the two can disagree unless both are set
    /// together.
    /// </summary>
    [ObservableProperty]
    private bool cashFlowHasMessage;

    [ObservableProperty]
    private bool cashFlowHasData;

    [ObservableProperty]
    private string cashFlowBestText = string.Empty;

    [ObservableProperty]
    private string cashFlowWorstText = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedTitle = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedIncomeText = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedExpensesText = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedNetText = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedTransfersText = string.Empty;

    [ObservableProperty]
    private string cashFlowSelectedOperationsText = string.Empty;

    [ObservableProperty]
    private string cashFlowViewAllText = string.Empty;

    [ObservableProperty]
    private bool cashFlowShowingAllTransactions;

    [ObservableProperty]
    private CashFlowTransactionFilter selectedCashFlowTransactionFilter;
}
