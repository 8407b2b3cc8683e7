namespace Money_Calendar.Models;

public enum RecurrenceFrequency { Daily, Weekly, Monthly, Yearly }
