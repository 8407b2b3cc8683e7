namespace Money_Calendar.Models
{
    /// <summary>
    /// Helpers for <see cref="AccountType"/>.
    /// </summary>
    public static class AccountTypeExtensions
    {
        /// <summary>
        /// Returns a human-readable type name.
        /// </summary>
        public static string Title(this AccountType type) => type switch
        {
            AccountType.Cash => "Cash",
            AccountType.DebitCard => "Debit Card",
            AccountType.CreditCard => "Credit Card",
            AccountType.Savings => "Savings",
            AccountType.Checking => "Checking Account",
            _ => ""
        };

        /// <summary>
        /// Returns an SF Symbol name for the type.
        /// </summary>
        public static string Icon(this AccountType type) => type switch
        {
            AccountType.Cash => "banknote",
            AccountType.DebitCard => "creditcard",
            AccountType.CreditCard => "creditcard.fill",
            AccountType.Savings => "building.columns",
            AccountType.Checking => "doc.plaintext",
            _ => ""
        };
    }
}
