using CommunityToolkit.Mvvm.ComponentModel;


namespace Money_Calendar.Models
{
    /// <summary>
    /// Incoming positive transaction.
    /// </summary>
    public class DataTransaction
    {
        /// <summary>
        /// Unique identifier in the database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Name of the transaction.
        /// </summary>
        public string Title { get; set; } = "";

        /// <summary>
        /// Free-form text.
        /// </summary>
        public string Comments { get; set; } = "";

        /// <summary>
        /// Transaction time in UNIX milliseconds.
        /// </summary>
        public long DateTimeUnix { get; set; }

        /// <summary>
        /// Payee of the transaction.
        /// </summary>
        public string Payee { get; set; } = "";

        /// <summary>
        /// Planned or paid (scheduled or posted).
        /// </summary>
        public TransactionState State { get; set; }

        /// <summary>
        /// Transaction type (expense, income, transfer).
        /// </summary>
        public TransactionType Type { get; set; }

        /// <summary>
        /// Identifier of external service.
        /// </summary>
        public string ExtId { get; set; } = "";

        /// <summary>
        /// Account base identifier from the database.
        /// </summary>
        public long AccountId { get; set; }

        /// <summary>
        /// Destination account identifier from the database (for transfers).
        /// </summary>
        public long AccountToId { get; set; }

        /// <summary>
        /// Transaction amount.
        /// </summary>
        public double Amount { get; set; }

        /// <summary>
        /// Amount for the destination account.
        /// </summary>
        public double AmountTo { get; set; }

        /// <summary>
        /// Category items.
        /// </summary>
        public List<DataTrsItem> Items { get; set; } = [];

        /// <summary>
        /// Reference to the owning recurring rule (0 for standalone transactions).
        /// </summary>
        public long RecurringRuleId { get; set; }

        /// <summary>
        /// Whether the item represents a projected occurrence (not in the database).
        /// </summary>
        public bool IsVirtual { get; set; }

        /// <summary>
        /// Projected occurrence date for a virtual transaction (Julian date).
        /// </summary>
        public int OccurrenceDate { get; set; }
    }


    /// <summary>
    /// Transaction item.
    /// </summary>
    public class DataTrsItem
    {
        /// <summary>
        /// Unique identifier in the database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Name of the item.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Transaction identifier from the database.
        /// </summary>
        public long TransactionId { get; set; }

        /// <summary>
        /// Category identifier from the database.
        /// </summary>
        public long CategoryId { get; set; }

        /// <summary>
        /// Transaction amount.
        /// </summary>
        public double Amount { get; set; }
    }


    /// <summary>
    /// Payee.
    /// </summary>
    public class DataPayee
    {
        /// <summary>
        /// Unique identifier in the database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Name of the payee.
        /// </summary>
        public string Name { get; set; } = "";
    }


    /// <summary>
    /// Currency exchange rate on a date.
    /// </summary>
    public class DataExchangeRate
    {
        /// <summary>
        /// Rate date as ISO yyyy-MM-dd.
        /// </summary>
        public string RateDate { get; set; } = "";

        /// <summary>
        /// Ternary currency code.
        /// </summary>
        public string CurrencyCode { get; set; } = "";

        /// <summary>
        /// Amount in the main currency.
        /// </summary>
        public double Rate { get; set; }

        /// <summary>
        /// Unique key as date_CURRENCY.
        /// </summary>
        public string Id => $"{RateDate}_{CurrencyCode}";
    }


    /// <summary>
    /// Recurring rule.
    /// </summary>
    public class DataRecurringRule
    {
        /// <summary>
        /// Unique identifier in the database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Title.
        /// </summary>
        public string Title { get; set; } = "";

        /// <summary>
        /// Free-form text.
        /// </summary>
        public string Comments { get; set; } = "";

        /// <summary>
        /// Payee of the transaction.
        /// </summary>
        public string Payee { get; set; } = "";

        /// <summary>
        /// Transaction type (expense, income, transfer).
        /// </summary>
        public TransactionType Type { get; set; }

        /// <summary>
        /// Account base identifier from the database.
        /// </summary>
        public long AccountId { get; set; }

        /// <summary>
        /// Destination account identifier from the database (for transfers).
        /// </summary>
        public long AccountToId { get; set; }

        /// <summary>
        /// Category identifier from the database.
        /// </summary>
        public long CategoryId { get; set; }

        /// <summary>
        /// Amount per occurrence.
        /// </summary>
        public double Amount { get; set; }

        /// <summary>
        /// Amount per occurrence for the destination account (transfers).
        /// </summary>
        public double AmountTo { get; set; }

        /// <summary>
        /// Occurrence frequency.
        /// </summary>
        public RecurrenceFrequency Frequency { get; set; } = RecurrenceFrequency.Monthly;

        /// <summary>
        /// Interval in frequency steps.
        /// </summary>
        public long Interval { get; set; } = 1;

        /// <summary>
        /// Date the rule takes effect (local yyyy-MM-dd, empty for open).
        /// </summary>
        public string StartDate { get; set; } = "";

        /// <summary>
        /// Date the rule ends (local yyyy-MM-dd, empty for never).
        /// </summary>
        public string EndDate { get; set; } = "";

        /// <summary>
        /// Human-readable cadence, e.g. Monthly or Every 2 weeks.
        /// </summary>
        public string FrequencyLabel
        {
            // Rebuilt from Frequency and Interval on every read, with nothing cached. Changing
            // either property changes the label, but this plain class raises no change
            // notification for it.
            get
            {
                // Interval is used as stored, with no clamping. A value of 0 shows as "Every 0
                // days", and -3 as "Every -3 weeks". Only exactly 1 gets the single-word form.
                long interval = Interval;
                // Any value outside the enum gives "?". For example, Weekly with Interval 2 gives "Every 2 weeks", Monthly with 1 gives
                // "Monthly", and Yearly with 3 gives "Every 3 years". The labels are fixed English
                // text.
                return Frequency switch
                {
                    RecurrenceFrequency.Daily => interval == 1 ? "Daily" : $"Every {interval} days",
                    RecurrenceFrequency.Weekly => interval == 1 ? "Weekly" : $"Every {interval} weeks",
                    RecurrenceFrequency.Monthly => interval == 1 ? "Monthly" : $"Every {interval} months",
                    RecurrenceFrequency.Yearly => interval == 1 ? "Yearly" : $"Every {interval} years",
                    _ => "?"
                };
            }
        }
    }


    /// <summary>
    /// Account holding money in one currency.
    /// </summary>
    public class DataAccount
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public string Icon { get; set; } = "";
        public AccountType AccountType { get; set; }
    }


    /// <summary>
    /// Category of expense (Type 0) or income (Type 1); ParentId 0 is a top-level category.
    /// </summary>
    public class DataCategory
    {
        public long Id { get; set; }
        public long ParentId { get; set; }
        public string Name { get; set; } = "";
        public long Type { get; set; }
        public string Icon { get; set; } = "";
        public string Color { get; set; } = "";
    }


    /// <summary>
    /// Currency known to the program, keyed by its ISO code.
    /// </summary>
    public class DataCurrency
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Symbol { get; set; } = "";
    }


    /// <summary>
    /// Tag with a name and a colour.
    /// </summary>
    public class DataTag
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Color { get; set; } = "";
    }
}
