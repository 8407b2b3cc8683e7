namespace Money_Calendar.Models;

public enum AccountType { Cash, DebitCard, CreditCard, Savings, Checking }
