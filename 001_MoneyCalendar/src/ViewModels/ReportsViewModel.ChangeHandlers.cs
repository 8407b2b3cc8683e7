/*
 * Wires the CommunityToolkit property hooks of the reports view model to its recompute and publish
 * methods. Each "Changing" hook passes the incoming PlotModel to ChartTheme.Apply before the
 * property stores it. Period, grouping, horizon and option changes hand a recompute method to
 * GenerateReport. Custom start or end dates only do this when the matching period kind is Custom.
 * Transaction or event filter changes and row selections call only a publish or detail method.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using Money_Calendar.Models;
using Money_Calendar.Repositories;
using Money_Calendar.Services;
using Money_Calendar.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Money_Calendar.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    partial void OnSelectedAccountsPeriodKindChanged(AccountsReportPeriodKind value) => GenerateReport(RecomputeAccountsReport);
    /// <summary>
    /// Editing a custom date while a preset period is selected does nothing, because the preset
    /// range ignores these dates.
    /// </summary>
    partial void OnAccountsCustomStartChanged(DateTime value) { if (SelectedAccountsPeriodKind == AccountsReportPeriodKind.Custom) GenerateReport(RecomputeAccountsReport); }
    partial void OnAccountsCustomEndChanged(DateTime value) { if (SelectedAccountsPeriodKind == AccountsReportPeriodKind.Custom) GenerateReport(RecomputeAccountsReport); }
    /// <summary>
    /// A filter change republishes the account's transaction list from already computed data,
    /// without calling GenerateReport.
    /// </summary>
    partial void OnSelectedAccountsTransactionFilterChanged(AccountsTransactionFilterKind value) => PublishAccountTransactions();
    partial void OnSelectedAccountReportRowChanged(AccountReportRow value) => RecomputeAccountDetails();
    /// <summary>
    /// OnXChanging receives the new value before it is assigned, so the chart is themed before any
    /// view bound to it can draw it.
    /// </summary>
    partial void OnAccountsBalanceModelChanging(PlotModel value) => ChartTheme.Apply(value);
    partial void OnSelectedCashFlowPeriodKindChanged(CashFlowPeriodKind value) => GenerateReport(RecomputeCashFlow);
    partial void OnSelectedCashFlowGroupingChanged(CashFlowGrouping value) => GenerateReport(RecomputeCashFlow);
    partial void OnCashFlowCustomStartChanged(DateTime value) { if (SelectedCashFlowPeriodKind == CashFlowPeriodKind.Custom) GenerateReport(RecomputeCashFlow); }
    partial void OnCashFlowCustomEndChanged(DateTime value) { if (SelectedCashFlowPeriodKind == CashFlowPeriodKind.Custom) GenerateReport(RecomputeCashFlow); }
    partial void OnCashFlowComparePreviousChanged(bool value) => GenerateReport(RecomputeCashFlow);
    partial void OnCashFlowCumulativeChanged(bool value) => GenerateReport(RecomputeCashFlow);
    partial void OnSelectedCashFlowTransactionFilterChanged(CashFlowTransactionFilter value) => PublishCashFlowTransactions();
    partial void OnSelectedCashFlowIntervalChanged(CashFlowIntervalRow value) => PublishCashFlowSelection();
    partial void OnCashFlowModelChanging(PlotModel value) => ChartTheme.Apply(value);
    /// <summary>
    /// Switching reports notifies every property derived from SelectedReport, so bindings for the
    /// lock state, category labels, empty text and accent brush refresh.
    /// </summary>
    partial void OnSelectedReportChanged(ReportType value)
    {
        OnPropertyChanged(nameof(IsSelectedReportLocked));
        OnPropertyChanged(nameof(IsDetailedCategoryReport));
        OnPropertyChanged(nameof(IsIncomeCategoryReport));
        OnPropertyChanged(nameof(CategoryReportTitle));
        OnPropertyChanged(nameof(CategoryReportTotalLabel));
        OnPropertyChanged(nameof(CategoryReportEmptyText));
        OnPropertyChanged(nameof(CategoryReportAccentBrush));
        // A row from the previous report would otherwise stay selected. Because the toolkit raises
        // the changed hook only on a real change, this calls RecomputeExpenseSelection only when a
        // row was selected.
        SelectedExpenseCategoryRow = null;
        RecomputeCurrent();
    }
    /// <summary>
    /// The real-only flag applies to every report, so all of them are recomputed instead of the
    /// current one.
    /// </summary>
    partial void OnOnlyRealChanged(bool value) => RecomputeAll();
    partial void OnSelectedOverviewPeriodChanged(OverviewPeriodOption value) => GenerateReport(RecomputeOverview);
    partial void OnOverviewPieModelChanging(PlotModel value) => ChartTheme.Apply(value);
    partial void OnOverviewFlowModelChanging(PlotModel value) => ChartTheme.Apply(value);
    partial void OnCategoryPieModelChanging(PlotModel value) => ChartTheme.Apply(value);
    partial void OnSelectedExpensePeriodKindChanged(ExpenseReportPeriodKind value) => GenerateReport(RecomputeExpensesByCategory);

    partial void OnExpenseCustomStartChanged(DateTime value)
    {
        if (SelectedExpensePeriodKind == ExpenseReportPeriodKind.Custom)
        {
            GenerateReport(RecomputeExpensesByCategory);
        }
    }

    partial void OnExpenseCustomEndChanged(DateTime value)
    {
        if (SelectedExpensePeriodKind == ExpenseReportPeriodKind.Custom)
        {
            GenerateReport(RecomputeExpensesByCategory);
        }
    }
    partial void OnSelectedReportCurrencyCodeChanged(string? value)
    {
        // Blank codes, and changes made while _settingReportCurrency is true, are ignored.
        if (_settingReportCurrency || string.IsNullOrWhiteSpace(value)) return;
        // Forecast, Accounts and CashFlow have their own recompute methods. Every other report
        // type, including overview, falls through to the expenses-by-category recompute.
        if (SelectedReport == ReportType.Forecast) GenerateReport(RecomputeForecast);
        else if (SelectedReport == ReportType.Accounts) GenerateReport(RecomputeAccountsReport);
        else if (SelectedReport == ReportType.CashFlow) GenerateReport(RecomputeCashFlow);
        else GenerateReport(RecomputeExpensesByCategory);
    }
    partial void OnExpenseTrendModelChanging(PlotModel value) => ChartTheme.Apply(value);

    /// <summary>
    /// Selecting a category row refreshes only the selection details, without calling
    /// GenerateReport.
    /// </summary>
    partial void OnSelectedExpenseCategoryRowChanged(ExpenseCategoryRow? value) => RecomputeExpenseSelection();
    partial void OnForecastModelChanging(PlotModel value) => ChartTheme.Apply(value);

    partial void OnSelectedForecastHorizonChanged(ForecastHorizonKind value) => GenerateReport(RecomputeForecast);

    partial void OnSelectedForecastEventFilterChanged(ForecastEventFilterKind value) => PublishForecastEvents();

    /// <summary>
    /// As with the other custom dates, the end date only matters when the horizon is Custom.
    /// </summary>
    partial void OnForecastCustomEndChanged(DateTime value)
    {
        if (SelectedForecastHorizon == ForecastHorizonKind.Custom) GenerateReport(RecomputeForecast);
    }

    partial void OnForecastIncludeOverdueChanged(bool value) => GenerateReport(RecomputeForecast);
    partial void OnForecastIncludeRecurringChanged(bool value) => GenerateReport(RecomputeForecast);

    /// <summary>
    /// Bundles one transaction item with its transaction, category, optional parent category,
    /// account and date, plus a ConvertedAmount.
    /// </summary>
    private sealed record ExpenseLine(DataTransaction Transaction, DataTrsItem Item, DataCategory Category, DataCategory? Parent, DataAccount Account, DateOnly Date, double ConvertedAmount);
}
