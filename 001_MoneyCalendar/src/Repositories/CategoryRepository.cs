/*
 * Stores categories in two levels, where ParentId links a child to its parent, and maps them to
 * and from DataCategory through the shared SqliteDb instance. Helpers keep children in line with
 * their parent: a parent's type can be pushed down to its children, deleting a parent removes its
 * children, and usage checks cover both levels.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Repositories;

public static class CategoryRepository
{
    static DataCategory Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        ParentId = r.GetInt64(r.GetOrdinal("parent_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        Type = r.GetInt64(r.GetOrdinal("type")),
        Icon = r.GetString(r.GetOrdinal("icon")),
        Color = r.GetString(r.GetOrdinal("color"))
    };

    /// <summary>
    /// Sorted by type, then parent id, then name, so categories of one type stay together and
    /// children of the same parent sit next to each other.
    /// </summary>
    public static List<DataCategory> LoadCategories() => SqliteDb.Shared.Query(
        "SELECT id, parent_id, name, type, icon, color FROM categories ORDER BY type, parent_id, name", Map);

    public static long Insert(DataCategory category) => SqliteDb.Shared.ExecuteInsert(
        "INSERT INTO categories (parent_id, name, type, icon, color) VALUES (?, ?, ?, ?, ?)",
        category.ParentId, category.Name, category.Type, category.Icon, category.Color);

    public static void Update(DataCategory category) => SqliteDb.Shared.Execute(
        "UPDATE categories SET parent_id = ?, name = ?, type = ?, icon = ?, color = ? WHERE id = ?",
        category.ParentId, category.Name, category.Type, category.Icon, category.Color, category.Id);

    public static void UpdateChildrenType(long parentId, long type) => SqliteDb.Shared.Execute(
        "UPDATE categories SET type = ? WHERE parent_id = ?", type, parentId);

    /// <summary>
    /// Children are deleted first and the category itself second. Only rows whose parent_id equals
    /// id are removed, so the deletion reaches exactly one level down.
    /// </summary>
    public static void Delete(long id)
    {
        SqliteDb.Shared.Execute("DELETE FROM categories WHERE parent_id = ?", id);
        SqliteDb.Shared.Execute("DELETE FROM categories WHERE id = ?", id);
    }

    /// <summary>
    /// True if the category or any of its direct children is referenced by a transaction item or by
    /// a recurring rule.
    /// </summary>
    public static bool IsInUse(long id) => (long)SqliteDb.Shared.ExecuteScalar(
        """
        SELECT EXISTS (
            SELECT 1 FROM trs_items WHERE category_id = ? OR category_id IN (SELECT id FROM categories WHERE parent_id = ?)
            UNION ALL
            SELECT 1 FROM recurring_rules WHERE category_id = ? OR category_id IN (SELECT id FROM categories WHERE parent_id = ?)
        )
        """, id, id, id, id)! != 0L;
}
