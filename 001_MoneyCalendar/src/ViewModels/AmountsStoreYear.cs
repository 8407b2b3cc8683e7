/*
 * Pairs a year number with its display title.
 */
namespace Money_Calendar.ViewModels;

public sealed record AmountsStoreYear(int Year, string Title);
