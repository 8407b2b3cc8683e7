namespace Money_Calendar.Models
{
    /// <summary>
    /// Data carried while dragging a transaction.
    /// </summary>
    public sealed class TransactionDragPayload
    {
        /// <summary>
        /// Drag-and-drop data format name.
        /// </summary>
        public const string DataFormat = "MoneyCalendar.TransactionDrag";

        /// <summary>
        /// Whether the dragged item is a projected occurrence.
        /// </summary>
        public bool IsVirtual { get; init; }

        /// <summary>
        /// Transaction identifier from the database.
        /// </summary>
        public long TransactionId { get; init; }

        /// <summary>
        /// Recurring rule identifier.
        /// </summary>
        public long RuleId { get; init; }

        /// <summary>
        /// Occurrence date (Julian date).
        /// </summary>
        public int OccurrenceDate { get; init; }

        /// <summary>
        /// Dragged transaction.
        /// </summary>
        public DataTransaction? Source { get; init; }
    }
}
