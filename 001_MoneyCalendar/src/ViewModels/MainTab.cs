/*
 * Top-level tabs: calendar, transactions, and reports.
 */
namespace Money_Calendar.ViewModels;

public enum MainTab { Calendar, Transactions, Reports }
