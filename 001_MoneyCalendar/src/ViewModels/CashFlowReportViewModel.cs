/*
 * Period, grouping and transaction-type filter choices for the cash flow report.
 */
namespace Money_Calendar.ViewModels;

public enum CashFlowPeriodKind { Month, Quarter, Year, Custom }
public enum CashFlowGrouping { Auto, Daily, Weekly, Monthly, Yearly }
public enum CashFlowTransactionFilter { All, Income, Expenses, Transfers }
