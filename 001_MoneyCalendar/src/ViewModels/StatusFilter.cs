/*
 * Status filter choices: planned, completed, or overdue.
 */
namespace Money_Calendar.ViewModels;

public enum StatusFilter { Planned, Completed, Overdue }
