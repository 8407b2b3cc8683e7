/*
 * A CSV row's type comes from a column, from the amount's sign, or is fixed.
 */
namespace Money_Calendar.Models;

public enum CsvTypeSource { Column, AmountSign, AlwaysExpense, AlwaysIncome }
