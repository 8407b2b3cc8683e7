/*
 * Statuses for a CSV row: new, duplicate, out of period, or error.
 */
namespace Money_Calendar.ViewModels;

public enum CsvRowStatus { New, Duplicate, OutOfPeriod, Error }
