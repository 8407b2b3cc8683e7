/*
 * Turns an amount and a currency code into display text, applying the NegativeAmountFormat and
 * CurrencySymbolPosition settings on top of the current culture. There are three paths: plain
 * two-decimal numbers when no code is given, culture currency formatting with the symbol swapped
 * in, and a code-plus-number fallback if that path throws. Most paths format the absolute value
 * and then add a sign or parentheses through ApplyNegativeFormat.
 */
using Money_Calendar.Data;
using Money_Calendar.Services;
using System.Globalization;

namespace Money_Calendar.Repositories;

public static class CurrencyFormat
{
    public static string Format(double amount, string currencyCode)
    {
        NegativeAmountFormat negativeFormat = DataSettings.Shared.NegativeAmountFormat;
        CurrencySymbolPosition symbolPosition = DataSettings.Shared.CurrencySymbolPosition;

        if (string.IsNullOrEmpty(currencyCode))
        {
            // With no currency code and System negatives, the culture's own minus sign is used.
            // Otherwise the Unicode minus sign or parentheses are added by hand.
            if (negativeFormat == NegativeAmountFormat.System)
            {
                return amount.ToString("0.00", CultureInfo.CurrentCulture);
            }

            double absolute = Math.Abs(amount);
            return ApplyNegativeFormat(absolute.ToString("0.00", CultureInfo.CurrentCulture), amount, negativeFormat, "−");
        }

        try
        {
            // The clone is a separate, writable copy, so the symbol and pattern changes below
            // leave CurrentCulture untouched.
            CultureInfo currencyCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            currencyCulture.NumberFormat.CurrencySymbol = GetSymbol(currencyCode);

            if (negativeFormat == NegativeAmountFormat.System &&
                symbolPosition == CurrencySymbolPosition.System)
            {
                return amount.ToString("C", currencyCulture);
            }

            // Pattern 0 puts the symbol directly before the number, and pattern 3 puts it after
            // the number with a space. System keeps the culture's own pattern.
            currencyCulture.NumberFormat.CurrencyPositivePattern = symbolPosition switch
            {
                CurrencySymbolPosition.BeforeAmount => 0,
                CurrencySymbolPosition.AfterAmount => 3,
                _ => currencyCulture.NumberFormat.CurrencyPositivePattern
            };
            double absolute = Math.Abs(amount);
            string absoluteText = absolute.ToString("C", currencyCulture);

            if (amount >= 0)
            {
                return absoluteText;
            }

            // Under System, parentheses are used only when the culture's negative currency pattern
            // uses them. For example, pattern 1 gives a minus sign instead.
            NegativeAmountFormat effective = negativeFormat == NegativeAmountFormat.System
                ? SystemUsesParentheses(currencyCulture.NumberFormat.CurrencyNegativePattern)
                    ? NegativeAmountFormat.Parentheses
                    : NegativeAmountFormat.MinusSign
                : negativeFormat;

            string negativeSign = negativeFormat == NegativeAmountFormat.System
                ? currencyCulture.NumberFormat.NegativeSign
                : "−";

            return ApplyNegativeFormat(absoluteText, amount, effective, negativeSign);
        }
        catch
        {
            // The fallback writes the raw code in place of a symbol. Example: amount -5, code EUR,
            // AfterAmount and System negatives give the culture minus sign plus "5.00 EUR".
            double absolute = Math.Abs(amount);
            string fallback = absolute.ToString("0.00", CultureInfo.CurrentCulture);
            string withSymbol = symbolPosition == CurrencySymbolPosition.BeforeAmount
                ? currencyCode + fallback
                : fallback + " " + currencyCode;
            NegativeAmountFormat effective = negativeFormat == NegativeAmountFormat.System
                ? NegativeAmountFormat.MinusSign
                : negativeFormat;
            string negativeSign = negativeFormat == NegativeAmountFormat.System
                ? CultureInfo.CurrentCulture.NumberFormat.NegativeSign
                : "−";
            return ApplyNegativeFormat(withSymbol, amount, effective, negativeSign);
        }
    }

    /// <summary>
    /// Zero and negative amounts get no plus sign.
    /// </summary>
    public static string FormatSigned(double amount, string currencyCode) =>
        amount > 0 ? "+" + Format(amount, currencyCode) : Format(amount, currencyCode);

    static string ApplyNegativeFormat(string absoluteText, double amount, NegativeAmountFormat format, string negativeSign)
    {
        if (amount >= 0) return absoluteText;
        return format switch
        {
            NegativeAmountFormat.Parentheses => "(" + absoluteText + ")",
            _ => negativeSign + absoluteText
        };
    }

    /// <summary>
    /// Values 0, 4, 14 and 15 are the .NET negative currency patterns that wrap the amount in
    /// parentheses.
    /// </summary>
    static bool SystemUsesParentheses(int currencyNegativePattern) =>
        currencyNegativePattern is 0 or 4 or 14 or 15;

    /// <summary>
    /// Looks the code up in DataCenter's loaded currencies. It falls back to the code itself when
    /// no currency matches or its symbol is empty.
    /// </summary>
    static string GetSymbol(string currencyCode)
    {
        var currency = DataCenter.Shared.Currencies.Find(c => c.Code == currencyCode);
        return currency?.Symbol is { Length: > 0 } symbol ? symbol : currencyCode;
    }
}
