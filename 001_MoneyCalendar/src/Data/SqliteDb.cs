using System.IO;
using Microsoft.Data.Sqlite;

namespace Money_Calendar.Data;

/// <summary>
/// Wrapper around SQLite (per local machine): handles the database connection,
/// schema, queries, and basic lifecycle operations.
///
/// <para>
/// SQL passed in uses <c>?</c> placeholders. <see cref="Placeholderize"/> rewrites
/// every <c>?</c> into <c>@p0, @p1, ...</c>, and <see cref="Bind"/> adds the
/// parameters under exactly those names.
/// </para>
/// </summary>
public sealed class SqliteDb {

  SqliteConnection? _connection;

  SqliteDb() { }

  public static readonly SqliteDb Shared = new();

  public string DbPath => Path.Combine(AppConfig.Shared.DatabaseFolder, "money-calendar.db");

  public bool IsConnected => _connection is not null;

  /// <summary>Opens the database and ensures the schema is in place.</summary>
  public void Connect() {
    // Calling Connect again while connected is a no-op; the schema check runs only on the first
    // successful open.
    if (_connection is not null)
      return;
    Directory.CreateDirectory(AppConfig.Shared.DatabaseFolder);

    var c = new SqliteConnection("Data Source=" + DbPath);
    c.Open();

    try {
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = "PRAGMA journal_mode = DELETE";
        cmd.ExecuteNonQuery();
      }
    } catch {
      // The connection is not stored yet, so Disconnect could not release the file.
      c.Dispose();
      throw;
    }

    // The field is set before EnsureTables because every query reads Connection, which throws
    // while the field is null.
    _connection = c;
    EnsureTables();
  }

  public void Disconnect() {
    _connection?.Dispose();
    _connection = null;
    // Pooled connections would keep the file open after Dispose; clearing them lets the database
    // file be moved or deleted.
    SqliteConnection.ClearAllPools();
  }

  SqliteConnection Connection => _connection ?? throw new InvalidOperationException("Database is not connected.");

  static string Placeholderize(string sql) {
    // Transform an SQL string that contains ?-placeholders
    // into one with explicit @p0, @p1, ... names, matching the names used by Bind.
    var sb = new System.Text.StringBuilder(sql.Length + 8);
    var n = 0;
    foreach (var ch in sql) {
      if (ch == '?') {
        sb.Append("@p").Append(n);
        n++;
      } else {
        sb.Append(ch);
      }
    }
    return sb.ToString();
  }

  static void Bind(SqliteCommand command, IReadOnlyList<object?> parameters) {
    for (var i = 0; i < parameters.Count; i++) {
      command.Parameters.Add(new SqliteParameter($"@p{i}", parameters[i] ?? DBNull.Value));
    }
  }

  /// <summary>
  /// Every call that takes SQL goes through here, so a literal question mark inside a string or
  /// comment in the SQL is also renamed and shifts the parameter numbering.
  /// </summary>
  SqliteCommand CreateCommand(string sql, IReadOnlyList<object?> parameters) {
    var command = Connection.CreateCommand();
    command.CommandText = Placeholderize(sql);
    Bind(command, parameters);
    return command;
  }

  /// <summary>Executes a query and maps the rows into T.</summary>
  public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object[] parameters) {
    using var command = CreateCommand(sql, parameters);
    using var reader = command.ExecuteReader();
    var list = new List<T>();
    while (reader.Read())
      list.Add(map(reader));
    return list;
  }

  /// <summary>Executes a query and returns the first row (or default if there is none).</summary>
  public T? QuerySingle<T>(string sql, Func<SqliteDataReader, T> map, params object[] parameters) {
    using var command = CreateCommand(sql, parameters);
    using var reader = command.ExecuteReader();
    return reader.Read() ? map(reader) : default;
  }

  /// <summary>Executes a non-returning statement (UPDATE, DELETE, INSERT without RETURNING).</summary>
  public void Execute(string sql, params object[] parameters) {
    using var command = CreateCommand(sql, parameters);
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// INSERT that returns the new (INTEGER PRIMARY KEY AUTOINCREMENT) row id:
  /// reads last_insert_rowid() inside the same transaction.
  /// </summary>
  public long ExecuteInsert(string sql, params object[] parameters) {
    // The insert and the last_insert_rowid read share one transaction so the id returned is the
    // one this insert produced on this connection.
    using var tx = Connection.BeginTransaction();
    using (var cmd = CreateCommand(sql, parameters)) {
      cmd.Transaction = tx;
      cmd.ExecuteNonQuery();
    }
    using var idCmd = Connection.CreateCommand();
    idCmd.Transaction = tx;
    idCmd.CommandText = "SELECT last_insert_rowid()";
    var id = (long)idCmd.ExecuteScalar()!;
    tx.Commit();
    return id;
  }

  /// <summary>
  /// Executes the same statement for many parameter sets in one transaction
  /// (prepared statement).
  /// </summary>
  public void ExecuteBatch(string sql, IEnumerable<object?[]> rows) {
    using var tx = Connection.BeginTransaction();
    using (var command = Connection.CreateCommand()) {
      command.Transaction = tx;
      command.CommandText = Placeholderize(sql);

      // With no rows nothing is bound or prepared, and the empty transaction still commits.
      var prepared = false;
      foreach (var row in rows) {
        if (!prepared) {
          // The first row is bound normally (creates parameters).
          Bind(command, row);
          command.Prepare();
          prepared = true;
        } else {
          // Later rows only overwrite values by position, so every row must have at least as many
          // entries as the first; extra entries past the first row's count fail on the parameter
          // indexer.
          for (var i = 0; i < row.Length; i++)
            command.Parameters[i].Value = row[i] ?? DBNull.Value;
        }
        command.ExecuteNonQuery();
      }
    }
    tx.Commit();
  }

  /// <summary>Runs a scalar query (e.g. SELECT count(*)).</summary>
  public object? ExecuteScalar(string sql, params object[] parameters) {
    using var command = CreateCommand(sql, parameters);
    return command.ExecuteScalar();
  }

  /// <summary>Adds a column if it is missing (idempotent migration for existing DBs).</summary>
  void EnsureColumn(string table, string column, string columnDdl) {
    // Table names are spliced into the SQL text, so only fixed internal names may be passed here.
    var cols = Query(
      $"PRAGMA table_info(\"{table}\")",
      r => r.GetString(r.GetOrdinal("name")));
    if (!cols.Exists(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase)))
      Execute($"ALTER TABLE \"{table}\" ADD COLUMN {columnDdl}");
  }

  /// <summary>
  /// Defines the whole database schema. All monetary amounts are stored in
  /// REAL columns.
  /// </summary>
  void EnsureTables(bool seedDefaults = true) {
    Execute(@"CREATE TABLE IF NOT EXISTS accounts (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    name          TEXT    NOT NULL DEFAULT '',
    currency_code TEXT    NOT NULL DEFAULT '',
    icon          TEXT    NOT NULL DEFAULT '',
    account_type  INTEGER NOT NULL DEFAULT 0
)");

    Execute(@"CREATE TABLE IF NOT EXISTS categories (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    parent_id INTEGER NOT NULL DEFAULT 0,
    name      TEXT    NOT NULL DEFAULT '',
    type      INTEGER NOT NULL DEFAULT 0,
    icon      TEXT    NOT NULL DEFAULT '',
    color     TEXT    NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS currencies (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    code   TEXT NOT NULL DEFAULT '',
    name   TEXT NOT NULL DEFAULT '',
    symbol TEXT NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS transactions (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    title             TEXT    NOT NULL DEFAULT '',
    date_time         INTEGER NOT NULL DEFAULT 0,
    comments          TEXT    NOT NULL DEFAULT '',
    state             INTEGER NOT NULL DEFAULT 0,
    type              INTEGER NOT NULL DEFAULT 0,
    account_id        INTEGER NOT NULL DEFAULT 0,
    account_to_id     INTEGER NOT NULL DEFAULT 0,
    amount            REAL    NOT NULL DEFAULT 0,
    amount_to         REAL    NOT NULL DEFAULT 0,
    recurring_rule_id INTEGER NOT NULL DEFAULT 0,
    payee             TEXT    NOT NULL DEFAULT '',
    ext_id            TEXT    NOT NULL DEFAULT ''
)");
    // Databases created before this column existed get it added; new ones already have it, so the
    // call does nothing there.
    EnsureColumn("transactions", "ext_id", "ext_id TEXT NOT NULL DEFAULT ''");
    Execute("CREATE INDEX IF NOT EXISTS idx_transactions_ext_id ON transactions(ext_id)");

    Execute(@"CREATE TABLE IF NOT EXISTS trs_items (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    transaction_id INTEGER NOT NULL DEFAULT 0,
    category_id    INTEGER NOT NULL DEFAULT 0,
    amount         REAL    NOT NULL DEFAULT 0,
    name           TEXT    NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS settings (
    var TEXT PRIMARY KEY,
    val TEXT NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS tags (
    id    INTEGER PRIMARY KEY AUTOINCREMENT,
    name  TEXT NOT NULL DEFAULT '',
    color TEXT NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS exchange_rates (
    rate_date     TEXT NOT NULL,
    currency_code TEXT NOT NULL,
    rate          REAL NOT NULL DEFAULT 1.0,
    PRIMARY KEY (rate_date, currency_code)
)");

    Execute(@"CREATE TABLE IF NOT EXISTS recurring_rules (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    title         TEXT    NOT NULL DEFAULT '',
    type          INTEGER NOT NULL DEFAULT 0,
    account_id    INTEGER NOT NULL DEFAULT 0,
    account_to_id INTEGER NOT NULL DEFAULT 0,
    category_id   INTEGER NOT NULL DEFAULT 0,
    amount        REAL    NOT NULL DEFAULT 0,
    amount_to     REAL    NOT NULL DEFAULT 0,
    comments      TEXT    NOT NULL DEFAULT '',
    payee         TEXT    NOT NULL DEFAULT '',
    frequency     INTEGER NOT NULL DEFAULT 2,
    ""interval""    INTEGER NOT NULL DEFAULT 1,
    start_date    TEXT    NOT NULL DEFAULT '',
    end_date      TEXT    NOT NULL DEFAULT ''
)");
    EnsureColumn("recurring_rules", "payee", "payee TEXT NOT NULL DEFAULT ''");

    Execute(@"CREATE TABLE IF NOT EXISTS recurring_occurrences (
    rule_id         INTEGER NOT NULL,
    occurrence_date INTEGER NOT NULL,
    actual_date     INTEGER NOT NULL DEFAULT 0,
    transaction_id  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (rule_id, occurrence_date)
)");

    Execute(@"CREATE TABLE IF NOT EXISTS payees (
    id   INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL DEFAULT ''
)");

    Execute(@"CREATE TABLE IF NOT EXISTS csv_import_templates (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    name   TEXT NOT NULL DEFAULT '',
    config TEXT NOT NULL DEFAULT ''
)");

    // INSERT OR IGNORE keeps any existing value, so a user's saved base currency survives every
    // startup.
    Execute("INSERT OR IGNORE INTO settings (var, val) VALUES ('db_ver', '1')");
    Execute("INSERT OR IGNORE INTO settings (var, val) VALUES ('base_currency_code', '')");

    // Seeding runs after all tables and settings exist, since the seeder may write to any of them.
    if (seedDefaults) {
      DefaultDataSeeder.SeedIfNeeded();
    }
  }

  /// <summary>
  /// Drops the data tables and recreates the schema
  /// (DB rebuild / reset function).
  /// </summary>
  public void ResetAndSeedDatabase() => ResetDatabase(seedDefaults: true);

  public void ResetDatabase(bool seedDefaults) {
    // Child tables are listed before the tables they reference; csv_import_templates is not
    // dropped, so saved templates survive a reset.
    string[] tables = ["trs_items", "transactions", "recurring_occurrences",
      "recurring_rules", "exchange_rates", "payees", "tags", "currencies",
      "categories", "accounts", "settings"];
    foreach (var t in tables)
      Execute($"DROP TABLE IF EXISTS \"{t}\"");
    EnsureTables(seedDefaults);
  }
}
