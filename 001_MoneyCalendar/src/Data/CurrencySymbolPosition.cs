/*
 * Currency symbol placement: the system default, before the amount, or after it.
 */
namespace Money_Calendar.Data;

public enum CurrencySymbolPosition { System, BeforeAmount, AfterAmount }
