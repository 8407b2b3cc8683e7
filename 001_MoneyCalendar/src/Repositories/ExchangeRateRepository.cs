/*
 * Stores dated exchange rates per currency code and answers which rate applies on a given date.
 * Rates are written with INSERT OR REPLACE. EffectiveRate, which CurrencyConverter uses, treats
 * USD as the fixed reference at 1.0.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;
using System.Data.Common;

namespace Money_Calendar.Repositories;

public static class ExchangeRateRepository
{
    static DataExchangeRate Map(SqliteDataReader r) => new()
    {
        RateDate = r.GetString(r.GetOrdinal("rate_date")),
        CurrencyCode = r.GetString(r.GetOrdinal("currency_code")),
        Rate = r.GetDouble(r.GetOrdinal("rate"))
    };

    public static List<DataExchangeRate> LoadAll() => SqliteDb.Shared.Query(
        "SELECT rate_date, currency_code, rate FROM exchange_rates ORDER BY rate_date DESC, currency_code",
        Map);

    /// <summary>
    /// USD returns 1.0 without reading the table. Any other code takes the latest rate dated on or
    /// before date. rate_date is compared as text, so dates must be stored in a form that sorts as
    /// text, such as yyyy-MM-dd.
    /// </summary>
    public static double? EffectiveRate(string currencyCode, string date)
    {
        if (currencyCode == "USD") return 1.0;
        return SqliteDb.Shared.QuerySingle<double?>(
            "SELECT rate FROM exchange_rates WHERE currency_code = ? AND rate_date <= ? ORDER BY rate_date DESC LIMIT 1",
            r => r.GetDouble(r.GetOrdinal("rate")),
            currencyCode, date);
    }

    /// <summary>
    /// A row that conflicts with an existing one on a unique constraint replaces it instead of
    /// failing.
    /// </summary>
    public static void Upsert(DataExchangeRate item) => SqliteDb.Shared.Execute(
        "INSERT OR REPLACE INTO exchange_rates (rate_date, currency_code, rate) VALUES (?, ?, ?)",
        item.RateDate, item.CurrencyCode, item.Rate);

    /// <summary>
    /// Each item becomes one parameter array in placeholder order: date, code, rate.
    /// </summary>
    public static void UpsertMany(IEnumerable<DataExchangeRate> items) => SqliteDb.Shared.ExecuteBatch(
        "INSERT OR REPLACE INTO exchange_rates (rate_date, currency_code, rate) VALUES (?, ?, ?)",
        items.Select(item => new object[] { item.RateDate, item.CurrencyCode, item.Rate }));

    public static void Delete(string rateDate, string currencyCode) => SqliteDb.Shared.Execute(
        "DELETE FROM exchange_rates WHERE rate_date = ? AND currency_code = ?", rateDate, currencyCode);
}
