namespace Money_Calendar.Models
{
    /// <summary>
    /// Type of transaction. Transfer moves money between accounts, so it pairs with the AccountTo
    /// and AmountTo CSV fields.
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Outgoing transaction.
        /// </summary>
        Expense,

        /// <summary>
        /// Income transaction.
        /// </summary>
        Income,

        /// <summary>
        /// Transfer between accounts.
        /// </summary>
        Transfer
    }

    /// <summary>
    /// Frequency of the transaction.
    /// </summary>
    public enum RecurrenceFrequency
    {
        /// <summary>
        /// Every n days.
        /// </summary>
        Daily,

        /// <summary>
        /// Every n weeks.
        /// </summary>
        Weekly,

        /// <summary>
        /// Every n months.
        /// </summary>
        Monthly,

        /// <summary>
        /// Every n years.
        /// </summary>
        Yearly
    }

    /// <summary>
    /// Account type.
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Cash.
        /// </summary>
        Cash,

        /// <summary>
        /// Debit card.
        /// </summary>
        DebitCard,

        /// <summary>
        /// Credit card.
        /// </summary>
        CreditCard,

        /// <summary>
        /// Savings account.
        /// </summary>
        Savings,

        /// <summary>
        /// Checking account.
        /// </summary>
        Checking
    }
}
