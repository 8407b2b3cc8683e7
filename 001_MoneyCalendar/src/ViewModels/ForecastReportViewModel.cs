/*
 * Forecast event-type filters and horizons, from 30 days to 12 months or custom.
 */
namespace Money_Calendar.ViewModels;

public enum ForecastEventFilterKind { All, Income, Expenses, Transfers }
public enum ForecastHorizonKind { Days30, Months3, Months6, Months12, Custom }
