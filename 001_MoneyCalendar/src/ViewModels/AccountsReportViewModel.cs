/*
 * Period choices and transaction-type filters for the accounts report.
 */
namespace Money_Calendar.ViewModels;

public enum AccountsReportPeriodKind { Month, Quarter, Year, Custom }
public enum AccountsTransactionFilterKind { All, Income, Expenses, Transfers }
