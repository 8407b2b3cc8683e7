/*
 * Transaction states: done, planned, or missed.
 */
namespace Money_Calendar.Models;

public enum TransactionState { Done, Planned, Missed }
