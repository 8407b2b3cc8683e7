using Money_Calendar.Models;
using System.Globalization;

namespace Money_Calendar.Services;

public static class CalendarHelper
{
    /// <summary>
    /// Index 0 is empty so a 1-based month indexes directly, e.g. MonthNames[3] is "March".
    /// </summary>
    private static readonly string[] MonthNames = [
        "","January","February","March","April","May","June",
        "July","August","September","October","November","December"];

    // First weekday (0=Sun) of a month.
    public static int GetFirstDayOfMonth(int year, int month) =>
        (int)new DateTime(year, month, 1).DayOfWeek;

    public static int GetTotalDaysInMonth(int year, int month) =>
        DateTime.DaysInMonth(year, month);

    /// <summary>
    /// dayOfWeek must be 0..6; names follow the current culture, unlike MonthNames which are fixed
    /// English.
    /// </summary>
    public static string DayName(int dayOfWeek) =>
        CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[dayOfWeek];

    public static int NumberOfWeeksInMonth(int year, int month)
    {
        int days = GetTotalDaysInMonth(year, month);
        int first = GetFirstDayOfMonth(year, month);
        // Cells needed are leading blanks plus days, rounded up to whole weeks: 31 days starting
        // Friday (5) gives 36 cells, so 5 full weeks plus a partial one, 6 rows.
        int weeks = (days + first) / 7;
        return (days + first) % 7 != 0 ? weeks + 1 : weeks;
    }

    /// <summary>
    /// month must be 1..12 or the lookup throws; index 0 would give a leading space.
    /// </summary>
    public static string MonthName(int year, int month) => $"{MonthNames[month]} {year}";

    public static string MonthNameOnly(int month) => MonthNames[month];

    public static DateTime DateAt(int year, int month, int day) =>
        new(year, month, day, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Seconds at local midnight, converted through the machine's current UTC offset.
    /// </summary>
    public static long UnixTimeDayStart(int year, int month, int day) =>
        new DateTimeOffset(new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds();

    /// <summary>
    /// Last whole second of the local day, so start..finish is an inclusive range.
    /// </summary>
    public static long UnixTimeDayFinish(int year, int month, int day) =>
        new DateTimeOffset(new DateTime(year, month, day, 23, 59, 59, DateTimeKind.Local)).ToUnixTimeSeconds();

    // Expands a recurring rule into the actual occurrence dates (as yyyyMMdd ints).
    // `startDate`/`endDate` are ISO yyyy-MM-dd rule bounds; the generated set is
    // capped at `yearsAhead` years past the start so open-ended rules stay finite.
    public static List<int> GenerateOccurrenceDates(string? startDate, string? endDate,
        RecurrenceFrequency frequency, long interval, int yearsAhead = 10)
    {
        var dates = new List<int>();
        if (!TryParseIsoDate(startDate, out var start)) return dates;

        // The yearsAhead cap always applies; an end date only shortens it, never extends it.
        var limit = start.AddYears(yearsAhead);
        if (!string.IsNullOrEmpty(endDate) && TryParseIsoDate(endDate, out var end) && end < limit)
            limit = end;

        var current = start;
        // Intervals of zero or less are treated as 1 so the loop always advances.
        var step = (int)Math.Max(1, interval);
        while (current <= limit)
        {
            // Packed as yyyyMMdd, e.g. 2024-03-05 becomes 20240305, so the ints sort by date.
            dates.Add(current.Year * 10000 + current.Month * 100 + current.Day);

            // Months and years count from the start, so a rule on the 31st falls on the 28th in
            // February and on the 31st again in March.
            DateTime? next = frequency switch
            {
                RecurrenceFrequency.Daily => current.AddDays(step),
                RecurrenceFrequency.Weekly => current.AddDays(7 * step),
                RecurrenceFrequency.Monthly => start.AddMonths(step * dates.Count),
                RecurrenceFrequency.Yearly => start.AddYears(step * dates.Count),
                _ => null,
            };
            // Unknown frequencies stop after the start date alone; the second test guards against
            // a step that fails to advance.
            if (next is null || next <= current) break;
            current = next.Value;

            // Hard limit on output size, e.g. daily for ten years is about 3650 entries, well
            // below it.
            if (dates.Count >= 10000) break;
        }
        return dates;
    }

    public static YearMonth AddMonths(int year, int month, int monthsAdd)
    {
        // Normalises any offset, positive or negative, e.g. month 11 plus 3 gives year+1, month 2.
        int y = year, m = month + monthsAdd;
        while (m > 12) { m -= 12; y++; }
        while (m < 1) { m += 12; y--; }
        return new YearMonth(y, m);
    }

    // Parses an ISO yyyy-MM-dd date.
    public static bool TryParseIsoDate(string? s, out DateTime date) =>
        DateTime.TryParseExact(
            s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    public static string ToIsoDate(DateTime date) =>
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
