/*
 * Keeps two kinds of settings: app options stored as JSON in config.json under the roaming
 * application-data MoneyCalendar folder, and per-database values kept as var/val rows in the
 * settings table through SqliteDb.Shared. AppConfig.Shared is read once, on first use of the
 * class, and written back only when Save is called. DataSettings.Shared starts empty and holds
 * database values only after LoadSettings has run.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Money_Calendar.Data {
    public sealed class AppConfig {
        ///  Empty or null = use AppData\MoneyCalendar
        public string? DatabaseFolderOverride { get; set; } = null;

        /// Effective folder where MoneyCalendar.db lives
        public string DatabaseFolder =>
            !string.IsNullOrWhiteSpace(DatabaseFolderOverride)
                ? DatabaseFolderOverride
                : DefaultDatabaseFolder;

        public bool BackupEnabled { get; set; } = true;
        public int BackupKeepCount { get; set; } = 5;
        public string Theme { get; set; } = "System";

        // Addresses of the outside servers, so a config.json can point them at another host.
        public string LicenseApiBaseUrl { get; set; } = "";
        public string RatesApiBase { get; set; } = "https://api.rates.example/v1/YOUR_APP_ID";
        public string UpdateEndpoint { get; set; } = "https://public.updates.example/api/v5/version/money_calendar:windows";
        public string CrashEndpoint { get; set; } = "https://reports.example/api/v4/crashes";
        public string FeedbackEndpoint { get; set; } = "https://reports.example/api/v4/feedback";

        // ── Persistence ──────────────────────────────────────────────────────────

        private static readonly string ConfigFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoneyCalendar");

        private static readonly string ConfigPath = Path.Combine(ConfigFolder, "config.json");
        private static readonly string DefaultDatabaseFolder = ConfigFolder;

        // Declared after the paths it reads: static fields are set in the order they are written.
        public static AppConfig Shared { get; } = Load();

        /// <summary>
        /// Any failure to read or parse config.json, or a file holding the JSON literal null,
        /// yields an instance with default values, which the next Save writes over the bad file.
        /// Default serializer options are used, so property names match case-sensitively.
        /// </summary>
        private static AppConfig Load() {
            try {
                if (File.Exists(ConfigPath)) {
                    var json = File.ReadAllText(ConfigPath);
                    var loaded = JsonSerializer.Deserialize<AppConfig>(json);
                    if (loaded != null)
                        return loaded;
                }
            }
            catch { }
            return new AppConfig();
        }

        /// <summary>
        /// Creates the folder first because it may not exist yet. Unlike Load, IO errors reach the
        /// caller.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(ConfigFolder);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, opts));
        }
    }

    /// <summary>
    /// Process-wide cache of values from the settings table; the private constructor leaves Shared
    /// as the only instance.
    /// </summary>
    public sealed class DataSettings {
        public static readonly DataSettings Shared = new();

        private DataSettings() { }

        public int DbVersion { get; private set; }
        public string BaseCurrencyCode { get; set; }        = "";
        public NegativeAmountFormat NegativeAmountFormat { get; set; }
        public CurrencySymbolPosition CurrencySymbolPosition { get; set; }

        /// <summary>
        /// A missing or non-numeric db_ver leaves DbVersion at its earlier value (0 before any
        /// load). The two enums fall back to their default member when the value is absent or does
        /// not parse; Enum.TryParse also accepts numeric text such as "1".
        /// </summary>
        public void LoadSettings() {
            var dbVersion = GetValueFor("db_ver");
            if (dbVersion != null && int.TryParse(dbVersion, out int ver))
                DbVersion = ver;
            BaseCurrencyCode = GetValueFor("base_currency_code") ?? "";
            NegativeAmountFormat = Enum.TryParse<NegativeAmountFormat>(GetValueFor("negative_amount_format"), out var nf)
                ? nf : default;
            CurrencySymbolPosition = Enum.TryParse<CurrencySymbolPosition>(GetValueFor("currency_symbol_position"), out var sp)
                ? sp : default;
        }

        /// <summary>
        /// varName is bound as a query parameter, not spliced into the SQL text.
        /// </summary>
        public string? GetValueFor(string varName) {
            return SqliteDb.Shared.QuerySingle(
                "SELECT val FROM settings WHERE var = ?",
                reader => reader.GetString(reader.GetOrdinal("val")),
                varName);
        }

        /// <summary>
        /// Upsert done as a read followed by UPDATE or INSERT, so it costs two statements and keeps
        /// one row per var only while callers write through this method.
        /// </summary>
        public void SetValueFor(string varName, string value) {
            if (GetValueFor(varName) != null)
                SqliteDb.Shared.Execute("UPDATE settings SET val = ? WHERE var = ?", value, varName);
            else
                SqliteDb.Shared.Execute("INSERT INTO settings (var, val) VALUES (?, ?)", varName, value);
        }
    }
}
