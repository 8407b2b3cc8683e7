/*
 * Maps rows of the tags table, each a name and a color string, to DataTag objects and back through
 * the shared SqliteDb instance.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Repositories;

public static class TagRepository
{
    static DataTag Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Name = r.GetString(r.GetOrdinal("name")),
        Color = r.GetString(r.GetOrdinal("color"))
    };

    public static List<DataTag> LoadTags() => SqliteDb.Shared.Query(
        "SELECT id, name, color FROM tags ORDER BY name", Map);

    public static long Insert(DataTag tag) => SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO tags (name, color) VALUES (?, ?)",
        tag.Name, tag.Color);

    public static void Update(DataTag tag) => SqliteDb.Shared.Execute(
        "UPDATE tags SET name = ?, color = ? WHERE id = ?",
        tag.Name, tag.Color, tag.Id);

    /// <summary>
    /// Removes only the tags row. Unlike the account, category and currency repositories, this
    /// class makes no usage check.
    /// </summary>
    public static void Delete(long id) => SqliteDb.Shared.Execute(
        "DELETE FROM tags WHERE id = ?", id);
}
