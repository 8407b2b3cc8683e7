/*
 * Converts amounts into the base currency set in DataSettings, using the exchange rate in effect
 * on a given date, and can format the converted result.
 */
using Money_Calendar.Data;
using Money_Calendar.Services;

namespace Money_Calendar.Repositories;

public static class CurrencyConverter
{
    public static double? ToBaseCurrency(double amount, string currencyCode, string date)
    {
        string baseCode = DataSettings.Shared.BaseCurrencyCode;
        if (string.IsNullOrEmpty(baseCode)) return null;
        if (currencyCode == baseCode) return amount;

        double? numerator = ExchangeRateRepository.EffectiveRate(currencyCode, date);
        double? denominator = ExchangeRateRepository.EffectiveRate(baseCode, date);
        // A missing or non-positive rate on either side gives null rather than a wrong or infinite
        // result. Example: amount 10, currency rate 2 and base rate 4 give 10 * 2 / 4 = 5.
        if (numerator is null or <= 0 || denominator is null or <= 0) return null;

        return amount * numerator.Value / denominator.Value;
    }

    public static string? FormatInBaseCurrency(double amount, string currencyCode, string date) =>
        ToBaseCurrency(amount, currencyCode, date) is { } converted
            ? CurrencyFormat.Format(converted, DataSettings.Shared.BaseCurrencyCode)
            : null;
}
