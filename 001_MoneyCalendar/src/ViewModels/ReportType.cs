/*
 * Six report kinds, from the overview through to accounts.
 */
namespace Money_Calendar.ViewModels;

public enum ReportType { Overview, ExpensesByCategory, IncomeByCategory, CashFlow, Forecast, Accounts }
