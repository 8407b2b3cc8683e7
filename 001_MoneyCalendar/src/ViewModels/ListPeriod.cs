/*
 * List periods: this month, last three months, this year, or all time.
 */
namespace Money_Calendar.ViewModels;

public enum ListPeriod { ThisMonth, LastThreeMonths, ThisYear, AllTime }
