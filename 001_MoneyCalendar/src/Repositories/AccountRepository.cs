/*
 * Maps rows of the accounts table to DataAccount objects and back through the shared SqliteDb
 * instance. Reads share one column list and one row mapper, and writes bind properties to
 * positional ? placeholders in statement order. IsInUse reports whether any transaction or
 * recurring rule still references an account.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Repositories;

public static class AccountRepository
{
    /// <summary>
    /// Reads columns by name, so every name it uses must appear in Columns. account_type is stored
    /// as an integer and cast straight to the AccountType enum.
    /// </summary>
    static DataAccount Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Name = r.GetString(r.GetOrdinal("name")),
        CurrencyCode = r.GetString(r.GetOrdinal("currency_code")),
        Icon = r.GetString(r.GetOrdinal("icon")),
        AccountType = (AccountType)r.GetInt64(r.GetOrdinal("account_type"))
    };

    const string Columns = "id, name, currency_code, icon, account_type";

    public static List<DataAccount> LoadAccounts() => SqliteDb.Shared.Query(
        $"SELECT {Columns} FROM accounts ORDER BY name COLLATE NOCASE", Map);

    public static DataAccount? ById(long id) => SqliteDb.Shared.QuerySingle(
        $"SELECT {Columns} FROM accounts WHERE id = ?", Map, id);

    public static long Insert(DataAccount account) => SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO accounts (name, currency_code, icon, account_type) VALUES (?, ?, ?, ?)",
        account.Name, account.CurrencyCode, account.Icon, (long)account.AccountType);

    public static void Update(DataAccount account) => SqliteDb.Shared.Execute(
        "UPDATE accounts SET name = ?, currency_code = ?, icon = ?, account_type = ? WHERE id = ?",
        account.Name, account.CurrencyCode, account.Icon, (long)account.AccountType, account.Id);

    public static void Delete(long id) => SqliteDb.Shared.Execute(
        "DELETE FROM accounts WHERE id = ?", id);

    /// <summary>
    /// EXISTS yields 0 or 1. The id is passed four times because each ? is bound in order, which
    /// covers the account as either source or destination in both tables.
    /// </summary>
    public static bool IsInUse(long id) => (long)SqliteDb.Shared.ExecuteScalar(
        """
        SELECT EXISTS (
            SELECT 1 FROM transactions WHERE account_id = ? OR account_to_id = ?
            UNION ALL
            SELECT 1 FROM recurring_rules WHERE account_id = ? OR account_to_id = ?
        )
        """, id, id, id, id)! != 0L;
}
