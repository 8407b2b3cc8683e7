using System.Windows.Media;

namespace Money_Calendar.ViewModels;

/// <summary>
/// One interval row of the Cash flow report.
/// </summary>
/// <param name="Start">First day included in the interval.</param>
/// <param name="End">Last day included in the interval.</param>
/// <param name="PeriodText">Visible label for the interval.</param>
/// <param name="IncomeText">Formatted income amount without sign.</param>
/// <param name="ExpensesText">Formatted expenses amount without sign.</param>
/// <param name="NetFlowText">Formatted net flow amount with explicit sign.</param>
/// <param name="TransfersInText">Formatted transfers in amount without sign.</param>
/// <param name="TransfersOutText">Formatted transfers out amount without sign.</param>
/// <param name="OperationsText">Formatted operation count.</param>
/// <param name="ChangeText">Formatted comparison against the previous row.</param>
/// <param name="Income">Income value used for sorting.</param>
/// <param name="Expenses">Absolute expenses value used for sorting.</param>
/// <param name="NetFlow">Net flow value used for sorting.</param>
/// <param name="CumulativeNetFlow">Running net flow value used for sorting.</param>
/// <param name="TransfersIn">Transfers in value used for sorting.</param>
/// <param name="TransfersOut">Absolute transfers out value used for sorting.</param>
/// <param name="Operations">Operation count used for sorting.</param>
/// <param name="ChangePercent">Percentage compared with the previous row, or null when not applicable.</param>
/// <param name="IsPartial">True when the interval does not complete inside the requested range.</param>
/// <param name="IsInProgress">True when today remains inside the interval.</param>
/// <param name="NetBrush">Color used for the net flow amount.</param>
public sealed record CashFlowIntervalRow(
    DateOnly Start,
    DateOnly End,
    string PeriodText,
    string IncomeText,
    string ExpensesText,
    string NetFlowText,
    string TransfersInText,
    string TransfersOutText,
    string OperationsText,
    string ChangeText,
    double Income,
    double Expenses,
    double NetFlow,
    double CumulativeNetFlow,
    double TransfersIn,
    double TransfersOut,
    int Operations,
    double? ChangePercent,
    bool IsPartial,
    bool IsInProgress,
    Brush NetBrush);
