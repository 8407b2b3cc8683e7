using System.Globalization;
using Money_Calendar.Data;
using Money_Calendar.Models;

namespace Money_Calendar.Data;

/// <summary>
/// First-launch seed. Inserts default currencies, the expense + income category
/// taxonomies, and a small pair of starter accounts (Cash + Bank Card), both
/// driven by the device's region setting.
///
/// Both accounts are created in the device region's currency. The seed also
/// writes that currency to settings as the base currency, so the user starts
/// off with a single coherent money identity.
/// </summary>
public static class DefaultDataSeeder
{
    /// <summary>
    /// Two codes share the "¥" symbol, so the symbol alone never identifies a currency; the code
    /// does.
    /// </summary>
    private static readonly (string Code, string Name, string Symbol)[] Currencies =
    {
        ("USD", "US Dollar",       "$"),
        ("EUR", "Euro",            "€"),
        ("GBP", "British Pound",   "£"),
        ("JPY", "Japanese Yen",    "¥"),
        ("CNY", "Chinese Yuan",    "¥"),
    };

    private static readonly (string Name, string Icon, string Color)[] ExpenseCategories =
    {
        ("Food & Dining",   "fork.knife",                     "#FF9500"),
        ("Transport",       "car.fill",                       "#007AFF"),
        ("Housing",         "house.fill",                     "#34C759"),
        ("Health",          "cross.fill",                     "#FF3B30"),
        ("Entertainment",   "film.fill",                      "#AF52DE"),
        ("Shopping",        "bag.fill",                       "#FF2D55"),
        ("Travel",          "airplane",                       "#5AC8FA"),
        ("Education",       "book.fill",                      "#30B0C7"),
        ("Personal Care",   "sparkles",                       "#FFCC00"),
        ("Other Expenses",  "ellipsis.circle",                "#8E8E93"),
    };

    private static readonly (string Name, string Icon, string Color)[] IncomeCategories =
    {
        ("Salary",          "briefcase.fill",                 "#34C759"),
        ("Freelance",       "laptopcomputer",                 "#007AFF"),
        ("Business",        "building.2.fill",                "#FF9500"),
        ("Investments",     "chart.line.uptrend.xyaxis",      "#30B0C7"),
        ("Rental Income",   "house.circle.fill",              "#AF52DE"),
        ("Gift",            "gift.fill",                      "#FF2D55"),
        ("Other Income",    "ellipsis.circle",                "#8E8E93"),
    };

    public static void SeedIfNeeded()
    {
        // Categories are the first-launch marker: if any category row exists the whole seed is
        // skipped, even when currencies or accounts are missing.
        var count = (long)(SqliteDb.Shared.ExecuteScalar("SELECT COUNT(*) FROM categories") ?? 0L);
        // Seeding runs only when the categories table is empty, so a second call never duplicates
        // rows.
        if (count != 0) return;

        // Currencies go in before the accounts, which refer to a currency code.
        SeedCurrencies();
        SeedExpenseCategories();
        SeedIncomeCategories();
        SeedAccounts();
    }

    private static void SeedCurrencies()
    {
        foreach (var (code, name, symbol) in Currencies)
        {
            SqliteDb.Shared.Execute(
                "INSERT INTO currencies (code, name, symbol) VALUES (?, ?, ?)",
                code, name, symbol);
        }
    }

    private static void SeedExpenseCategories()
    {
        foreach (var (name, icon, color) in ExpenseCategories)
        {
            // parent_id 0 makes each category top-level, and type 0 marks it as an expense.
            SqliteDb.Shared.Execute(
                "INSERT INTO categories (parent_id, name, type, icon, color) VALUES (0, ?, 0, ?, ?)",
                name, icon, color);
        }
    }

    private static void SeedIncomeCategories()
    {
        foreach (var (name, icon, color) in IncomeCategories)
        {
            // Same layout as expense categories, but type 1 marks income.
            SqliteDb.Shared.Execute(
                "INSERT INTO categories (parent_id, name, type, icon, color) VALUES (0, ?, 1, ?, ?)",
                name, icon, color);
        }
    }

    private static void SeedAccounts()
    {
        // The code is looked up once so both accounts and the base-currency setting get the same
        // value.
        var currency = CurrentRegionCurrencyCode();
        // A region currency outside the five seeded ones is added too, so the accounts and the
        // base currency refer to a row of the currencies table. Only a region gives a code other
        // than the "USD" fallback, so the region can be read again for its name and symbol.
        if (Array.TrueForAll(Currencies, c => c.Code != currency))
        {
            var region = new RegionInfo(CultureInfo.CurrentCulture.Name);
            SqliteDb.Shared.Execute(
                "INSERT INTO currencies (code, name, symbol) VALUES (?, ?, ?)",
                currency, region.CurrencyEnglishName, region.CurrencySymbol);
        }

        // Build the two starter rows directly.
        (string Name, string Icon, long AccountType)[] accounts =
        {
            ("Cash",      "banknote",      (long)AccountType.Cash),
            ("Bank Card", "creditcard",    (long)AccountType.DebitCard),
        };
        // account_type 0 is the cash account and 1 is the bank card account.
        foreach (var (name, icon, accountType) in accounts)
        {
            SqliteDb.Shared.Execute(
                "INSERT INTO accounts (name, currency_code, icon, account_type) VALUES (?, ?, ?, ?)",
                name, currency, icon, accountType);
        }

        // Promote the device currency to base, so the rest of the app treats it
        // as the user's home currency by default.
        SqliteDb.Shared.Execute(
            "UPDATE settings SET val = ? WHERE var = 'base_currency_code'",
            currency);
    }

    private static string CurrentRegionCurrencyCode()
    {
        // Invariant culture has an empty name and some cultures have no region, so RegionInfo can
        // throw here; any such failure falls back to "USD" and seeding still goes on.
        try { return new RegionInfo(CultureInfo.CurrentCulture.Name).ISOCurrencySymbol; }
        catch { return "USD"; }
    }
}
