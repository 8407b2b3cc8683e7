/*
 * Display row for one category: name, preformatted amount, income flag.
 */
namespace Money_Calendar.ViewModels;

public sealed record CategoryStatEntry(string Name, string AmountText, bool IsIncome);
