namespace Money_Calendar.Models;

/// <summary>
/// Transfer moves money between accounts, so it pairs with the AccountTo and AmountTo CSV fields.
/// </summary>
public enum TransactionType { Expense, Income, Transfer }
