/*
 * Expense report periods: month, quarter, year, or custom.
 */
namespace Money_Calendar.ViewModels;

public enum ExpenseReportPeriodKind { Month, Quarter, Year, Custom }
