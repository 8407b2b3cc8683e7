using System.IO;
using Money_Calendar.Data;
using Money_Calendar.Services;

namespace Money_Calendar.Tests;

/// <summary>
/// A fresh, default-seeded database in a new temporary folder. SqliteDb keeps one shared
/// connection, so every class that uses it joins the <see cref="Collection"/> collection (its tests
/// never run in parallel) and makes one of these per test: create it in the constructor, dispose it
/// in Dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public const string Collection = "Database";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "moneycalendar-tests-" + Guid.NewGuid().ToString("N"));

    public TestDatabase()
    {
        SqliteDb.Shared.Disconnect();
        AppConfig.Shared.DatabaseFolderOverride = Folder;
        // Connect creates the schema and seeds the default currencies, categories and accounts.
        SqliteDb.Shared.Connect();
        DataSettings.Shared.LoadSettings();
        DataCenter.Shared.LoadData();
    }

    public void Dispose()
    {
        SqliteDb.Shared.Disconnect();
        Directory.Delete(Folder, recursive: true);
    }
}

[CollectionDefinition(TestDatabase.Collection, DisableParallelization = true)]
public sealed class DatabaseCollection;
