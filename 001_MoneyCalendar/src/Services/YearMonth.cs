/*
 * Year-month pair; CalendarHelper.AddMonths returns one with Month normalized to 1–12.
 */
namespace Money_Calendar.Services;
public readonly record struct YearMonth(int Year, int Month);
