/*
 * Keeps each CSV import template as a name plus a JSON config column. The whole CsvImportTemplate
 * is serialized on write and rebuilt on read. Id and name always come from their own columns and
 * override anything stored in the JSON.
 */
using Microsoft.Data.Sqlite;
using Money_Calendar.Data;
using Money_Calendar.Models;
using System.Text.Json;

namespace Money_Calendar.Repositories;

public static class CsvImportTemplateRepository
{
    /// <summary>
    /// Compact output keeps each stored config on a single line.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// If the JSON throws JsonException or deserializes to null, the row becomes a template with
    /// default settings. That row still loads instead of stopping LoadTemplates.
    /// </summary>
    static CsvImportTemplate Map(SqliteDataReader r)
    {
        long id = r.GetInt64(r.GetOrdinal("id"));
        string name = r.GetString(r.GetOrdinal("name"));
        string configJson = r.GetString(r.GetOrdinal("config"));

        CsvImportTemplate? config = null;
        try { config = JsonSerializer.Deserialize<CsvImportTemplate>(configJson, JsonOptions); }
        catch (JsonException) { }

        if (config == null) config = new CsvImportTemplate();

        config.Id = id;
        config.Name = name;
        return config;
    }

    public static List<CsvImportTemplate> LoadTemplates() => SqliteDb.Shared.Query(
        "SELECT id, name, config FROM csv_import_templates ORDER BY name", Map);

    public static long Insert(CsvImportTemplate template)
    {
        string json = JsonSerializer.Serialize(template, JsonOptions);
        return SqliteDb.Shared.ExecuteInsert(
            "INSERT INTO csv_import_templates (name, config) VALUES (?, ?)",
            template.Name, json);
    }

    public static void Update(CsvImportTemplate template)
    {
        string json = JsonSerializer.Serialize(template, JsonOptions);
        SqliteDb.Shared.Execute(
            "UPDATE csv_import_templates SET name = ?, config = ? WHERE id = ?",
            template.Name, json, template.Id);
    }

    public static void Delete(long id) => SqliteDb.Shared.Execute(
        "DELETE FROM csv_import_templates WHERE id = ?", id);
}
