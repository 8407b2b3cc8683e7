/*
 * Negative amount display: the system default, a minus sign, or parentheses.
 */
namespace Money_Calendar.Data;

public enum NegativeAmountFormat { System, MinusSign, Parentheses }
