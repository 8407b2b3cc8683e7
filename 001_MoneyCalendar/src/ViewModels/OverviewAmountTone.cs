/*
 * Sign category of an overview amount: negative, zero, or positive.
 */
namespace Money_Calendar.ViewModels;

public enum OverviewAmountTone { Negative, Zero, Positive }
