/*
 * Maps rows of the currencies table to DataCurrency objects and back through the shared SqliteDb
 * instance. It also provides a usage check against accounts.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Repositories;

public static class CurrencyRepository
{
    static DataCurrency Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Code = r.GetString(r.GetOrdinal("code")),
        Name = r.GetString(r.GetOrdinal("name")),
        Symbol = r.GetString(r.GetOrdinal("symbol"))
    };

    public static List<DataCurrency> LoadCurrencies() => SqliteDb.Shared.Query(
        "SELECT id, code, name, symbol FROM currencies ORDER BY code", Map);

    public static DataCurrency? ById(long id) => SqliteDb.Shared.QuerySingle(
        "SELECT id, code, name, symbol FROM currencies WHERE id = ?", Map, id);

    public static long Insert(DataCurrency currency) => SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO currencies (code, name, symbol) VALUES (?, ?, ?)",
        currency.Code, currency.Name, currency.Symbol);

    /// <summary>
    /// Accounts refer to currencies by currency_code, so this statement does not carry a changed
    /// code over to them.
    /// </summary>
    public static void Update(DataCurrency currency) => SqliteDb.Shared.Execute(
        "UPDATE currencies SET code = ?, name = ?, symbol = ? WHERE id = ?",
        currency.Code, currency.Name, currency.Symbol, currency.Id);

    public static void Delete(long id) => SqliteDb.Shared.Execute(
        "DELETE FROM currencies WHERE id = ?", id);

    /// <summary>
    /// Takes the code rather than the id because accounts link to currencies by currency_code. Only
    /// the accounts table is checked.
    /// </summary>
    public static bool IsInUse(string code) => (long)SqliteDb.Shared.ExecuteScalar(
        "SELECT EXISTS (SELECT 1 FROM accounts WHERE currency_code = ?)", code)! != 0L;
}
