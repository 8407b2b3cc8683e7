/*
 * Maps rows of the payees table to DataPayee objects and back through the shared SqliteDb
 * instance: load sorted by name, insert, rename by id and delete by id.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Repositories;

public static class PayeeRepository
{
    static DataPayee Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Name = r.GetString(r.GetOrdinal("name"))
    };

    /// <summary>
    /// Uses the default collation, so the order is case-sensitive, unlike accounts, which sort with
    /// NOCASE.
    /// </summary>
    public static List<DataPayee> LoadPayees() => SqliteDb.Shared.Query(
        "SELECT id, name FROM payees ORDER BY name", Map);

    public static long Insert(DataPayee payee) => SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO payees (name) VALUES (?)", payee.Name);

    public static void Update(DataPayee payee) => SqliteDb.Shared.Execute(
        "UPDATE payees SET name = ? WHERE id = ?", payee.Name, payee.Id);

    public static void Delete(long id) => SqliteDb.Shared.Execute(
        "DELETE FROM payees WHERE id = ?", id);
}
